using Buddies.UI;
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Buddies.Scan;

/// <summary>
/// Wires the sound up at load: sets the mix rate, starts the player, and fills the sound hooks
/// that Buddies.UI and the card sheets call (Snd.Hook, the sheets' Sound, OsChrome.Sound,
/// PageLooks.MusicHook).
/// </summary>
internal static class SfxHooks
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Hook()
    {
        // The rate is settled before the player starts, since resetting the audio configuration
        // afterwards would disturb a running player.
        Quality();
        try { Sfx.Wake(); }
        catch (Exception e) { Debug.LogError("[SFX] the score's runner could not start: " + e); }

        // A failing sound never breaks the caller.
        Snd.Hook = (k, v, p) => { try { Sfx.PlayAt(k, v, p); } catch { } };

        // Each hook plays at full volume and swallows its own failure, so a broken sound never
        // reaches the sheet that asked for it.
        Buddies.Cards.CircuitSheet.Sound   = k  => { try { Sfx.Play(k, 1f); } catch { } };
        Buddies.Cards.MarketSheet.Sound    = k  => { try { Sfx.Play(k, 1f); } catch { } };
        Buddies.Cards.WallSheet.Sound      = k  => { try { Sfx.Play(k, 1f); } catch { } };
        Buddies.Cards.DecorateSheet.Sound  = k  => { try { Sfx.Play(k, 1f); } catch { } };
        Buddies.Cards.Codex.CodexSheet.Sound = k => { try { Sfx.Play(k, 1f); } catch { } };
        OsChrome.Sound                     = k  => { try { Sfx.Play(k, 1f); } catch { } };
        SysSheet.Sound                     = k  => { try { Sfx.Play(k, 1f); } catch { } };

        // Setting the pack can fail like a sound can, so the swap is guarded the same way.
        PageLooks.MusicHook = id => { try { Sfx.MusicPack = id; } catch { } };
    }

    /// <summary>
    /// Asks the audio system for the sample rate SoundPrefs wants and logs the outcome.
    /// A refusal is reported, never fatal.
    /// </summary>
    static void Quality()
    {
        // Any exception here only downgrades to a warning, so startup always goes on to start the
        // player.
        try
        {
            // The configuration is only reset when the rates differ, so a matching rate costs no
            // audio restart.
            int want = SoundPrefs.WantedRate, got = AudioSettings.outputSampleRate;
            if (got != want)
            {
                var cfg = AudioSettings.GetConfiguration();
                cfg.sampleRate = want;
                // Reset may refuse; the log then shows the rate actually in use rather than the
                // one asked for.
                bool ok = AudioSettings.Reset(cfg);
                Debug.Log("[SOUND] mix " + got + " Hz -> asked " + want + " Hz: " +
                    (ok ? "" : "REFUSED, ") + AudioSettings.outputSampleRate + " Hz");
            }
            else Debug.Log("[SOUND] mix " + got + " Hz (" + (SoundPrefs.HighQuality ? "HIGH" : "LOW") + ")");
        }
        catch (Exception e) { Debug.LogWarning("[SOUND] audio quality: " + e.Message); }
    }

    /// <summary>Sets the music pack the player uses.</summary>
    public static void SetMusicPack(string pieceIdOrVal) => Sfx.MusicPack = pieceIdOrVal;
}
