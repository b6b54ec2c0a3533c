using System;
using Buddies.Cards.Life;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;
using UnityEngine;

namespace Buddies.Habitat
{
    // THE PLAYS' MOVE PLAYER: the hook a move kit registers (ValeMoves.Impl) is opened with the
    // vale, prepared on the first frame that plays, ticked, and closed with it. A throwing player
    // is switched off for the vale and the bodies play their own clips.
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        bool _movesPrepared;
        int _movesFaults;

        private void PlayOpen()
        {
            _movesOff = false;
            _movesPrepared = false;
            _movesFaults = 0;
            _csHead = 0; _csCount = 0; _csLast = -99f;
            for (int i = 0; i < _pendTo.Length; i++) _pendTo[i] = -1;
            if (ValeMoves.Impl == null)
                Debug.Log("[VALE] no move player registered - the bodies play their own clips and the summons fire at once");
            SpeciesOpen();
        }

        private void PlayClose()
        {
            SpeciesClose();
            var mv = ValeMoves.Impl;
            if (mv != null && _movesPrepared)
            {
                try
                {
                    mv.StopAll();
                    // The strike callback is dropped before dispose, so the player cannot call
                    // into a closed vale.
                    if (mv is ISpeciesMoves sp) sp.Strike = null;
                    mv.Dispose();
                }
                catch (Exception e) { Debug.LogError("[VALE] the move player's close failed: " + e.GetType().Name + ": " + e.Message); }
            }
            _movesPrepared = false;
            _csHead = 0; _csCount = 0;
            for (int i = 0; i < _csTuss.Length; i++) _csTuss[i] = false;
        }

        /// <summary>Baseline slot i's play counters against the life it now holds, so its old
        /// asks, shows, talks and lessons are not told again as new.</summary>
        private void PlayPrime(int i, Sim s)
        {
            if (i < 0 || i >= _pAsk.Length) return;
            PlayState ps = s != null ? s.Play : null;
            _pAsk[i] = ps != null ? ps.AskRound : -1L;
            _pTalks[i] = ps != null ? ps.Talks : 0;
            _pWordsL[i] = ps != null ? ps.WordsLearned : 0;
            _pSeen[i] = ps != null ? ps.Seen : 0;
            _pDisc[i] = ps != null ? ps.Discoveries : 0;
            BoutView bout;
            if (s != null && Reports.BoutOf(s, out bout)) { _pShowBout[i] = bout.BoutRound; _pShowRound[i] = bout.ShowRound; }
            else { _pShowBout[i] = -1L; _pShowRound[i] = -1L; }
            _pendTo[i] = -1;
        }

        private void MovesTick(float dt)
        {
            var mv = ValeMoves.Impl;
            if (_movesOff || mv == null || _run == null) return;
            if (!_movesPrepared)
            {
                // Prepared once per vale, on the first frame that plays.
                _movesPrepared = true;
                try
                {
                    mv.Prepare(_cam);
                    if (mv is ISpeciesMoves sp) sp.Strike = OnSpeciesStrike;
                    Debug.Log("[VALE] the move player is prepared for this vale (" + mv.GetType().Name + ")");
                }
                catch (Exception e) { MovesFailed("Prepare", e); return; }
            }
            try { mv.Tick(dt); _movesFaults = 0; }
            catch (Exception e)
            {
                _movesFaults++;
                if (_movesFaults == 1) Debug.LogError("[VALE] the move player threw: " + e);
                // Three throws in a row turn it off for this vale.
                if (_movesFaults >= 3) { MovesFailed("Tick", e); try { mv.StopAll(); } catch (Exception) { } }
            }
        }

        /// <summary>Every move under way stops (the hand took a body, the screen let go).</summary>
        private void MovesStopAll()
        {
            var mv = ValeMoves.Impl;
            if (mv == null || _movesOff || !_movesPrepared) return;
            try { mv.StopAll(); }
            catch (Exception e) { MovesFailed("StopAll", e); }
        }

        private void MovesFailed(string what, Exception ex)
        {
            // Only the first failure is logged; from then on the vale's moves are off.
            if (_movesOff) return;
            _movesOff = true;
            Debug.LogError("[VALE] THE MOVE PLAYER FAILED (" + what + ") and is off for this vale: "
                + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
        }
    }
}
