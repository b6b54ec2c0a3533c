using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Buddies.Body;
using Buddies.Data;
using Buddies.Net;
using UnityEngine;

namespace Buddies.Cards
{
    /// <summary>
    /// ARCHIVE · OS · HOME VALE: the carrying driver against the OFFLINE holder (the house)
    /// no matter which screen we are on.
    ///
    /// It keeps its OWN store, opened off the main thread, and releases it when another
    /// driver takes over. When HomeSheet already holds a live driver on the offline slot,
    /// this one ticks that driver instead, so only one carries.
    /// </summary>
    public sealed class HomePump : MonoBehaviour
    {
        private const string Offline = "offline";

        private static HomePump _me;
        private bool _front = true;
        private float _awayAt = -1f, _retryAt;
        private HomeDriver _last, _own;
        private ArchiveStore _ownStore;
        private volatile ArchiveStore _opened;
        private volatile bool _opening;
        private string _folder, _box;
        private volatile bool _failed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
        }

        void Awake()
        {
            _folder = Application.persistentDataPath;
            _box = Path.Combine(_folder, "home");
        }

        void OnApplicationPause(bool paused) { Front(!paused); }
        void OnApplicationFocus(bool focus) { Front(focus); }

        void Front(bool front)
        {
            if (front == _front) return;
            _front = front;
            if (!front) { _awayAt = Time.realtimeSinceStartup; return; }
            // Only an absence of 20 seconds or more, measured in real time, prompts an early road
            // run, and never on a disposed store.
            if (_awayAt >= 0f && Time.realtimeSinceStartup - _awayAt >= 20f
                && _last != null && !_last.Store.Disposed)
                _last.RoadSoon();
        }

        void Update()
        {
            if (_opened != null) TakeOpened();
            // The failure flag is raised on the worker thread; the retry time is set here so the
            // main-thread clock is used.
            if (_failed)
            {
                _failed = false;
                _retryAt = Time.realtimeSinceStartup + 30f;
            }
            if (!_front || !HomeSheet.Armed) return;
            bool offline = ArchiveSlot.Active == Offline;
            var log = HomeSheet.Live;
            HomeDriver picked = null;
            if (offline)
            {
                // Use the sheet's live driver when it is on the offline slot; without one,
                // open a driver of our own.
                if (log != null) picked = log.Store.Slot == Offline ? log : null;
                else picked = Own();
            }
            // A busy previous driver keeps the turn until it finishes, so two drivers never carry
            // at once.
            if (_last != null && _last != picked && _last.Busy) return;
            _last = picked;
            // A driver for another turn: release it now rather than sit holding its desk open.
            if (_own != null && picked != _own && !_own.Busy) CloseOwn();
            if (picked == null) return;
            // The driver idles while the home sheet is not visible.
            picked.Idle = !HomeSheet.Visible;
            try { picked.Tick(true); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[HOME] pump: " + e.Message); }
        }

        HomeDriver Own()
        {
            if (_own != null && !_own.Store.Disposed) return _own;
            if (_own != null) CloseOwn();
            // At most one open runs at a time, and after a failure nothing is tried for 30
            // seconds.
            if (_opening || Time.realtimeSinceStartup < _retryAt) return null;
            _opening = true;
            string folder = _folder;
            // Opening the store runs off the main thread; the result comes back through _opened
            // and is taken up in Update.
            Task.Run(() =>
            {
                try
                {
                    var s = new ArchiveStore(folder, Offline);
                    s.Log = e => UnityEngine.Debug.Log(e);
                    _opened = s;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[HOME] pump: the archive did not open (" + e.GetType().Name + ") - tried again soon");
                    _failed = true;
                    // Clearing the flag here lets Own try again once the retry delay has passed.
                    _opening = false;
                }
            });
            return null;
        }

        void TakeOpened()
        {
            // Reading and clearing the volatile field before anything else lets the worker publish
            // the next store without this frame losing it.
            var s = _opened;
            _opened = null;
            _opening = false;
            // A store that finishes opening after the sheet took over, the slot changed or a
            // driver already exists is disposed rather than leaked.
            if (_own != null || ArchiveSlot.Active != Offline || HomeSheet.Live != null)
            {
                try { s.Dispose(); } catch (Exception) { }
                return;
            }
            try
            {
                _ownStore = s;
                _own = new HomeDriver(s, false, _box, "") { Log = e => UnityEngine.Debug.Log(e) };
                UnityEngine.Debug.Log("[HOME] pump: carrying from any screen (its own handle)");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[HOME] pump: " + e.Message);
                // The store taken above is disposed too, so a failed driver build does not hold it
                // open.
                CloseOwn();
                _retryAt = Time.realtimeSinceStartup + 30f;
            }
        }

        void CloseOwn()
        {
            // _last must not keep pointing at a driver whose store is being disposed.
            if (_last == _own) _last = null;
            _own = null;
            var s = _ownStore;
            _ownStore = null;
            if (s != null) { try { s.Dispose(); } catch (Exception) { } }
        }

        void OnDestroy()
        {
            if (_me == this) _me = null;
            CloseOwn();
        }
    }
}
