/*
 * Holds named music moments as string constants, three public fields any code may set, and one
 * timed preview listen of a pack. Listen strips a leading "music:" prefix, stores the pack and
 * starts a countdown. TickListen, called with elapsed seconds, counts it down and calls StopListen
 * once it reaches zero. Listening compares a pack against the current one after the same prefix
 * strip.
 */
using System;
using UnityEngine;

namespace Buddies.UI
{
    // Music moments, and the short listen a player starts from a pack.
    public static class Score
    {
        public const string Boot = "boot";
        public const string Archive = "archive";
        public const string Card = "card";
        public const string Codex = "codex";
        public const string Market = "market";
        public const string Sys = "sys";
        public const string Operator = "operator";
        public const string Circuit = "circuit";
        public const string Vale = "vale";
        public const string ValeNight = "vale-night";
        public const string Scan = "scan";
        public const string Victory = "victory";
        public const string Arena = "arena";
        public const string Battle = "battle";

        public static string Moment;
        public static float Lift = 1f;
        public static string Now = "boot";

        static string _listen;
        static float _left, _total;
        /// <summary>
        /// _ver goes up on every Listen and every real stop, so a poller comparing ListenVersion
        /// also sees the same pack restarted.
        /// </summary>
        static int _ver;

        public static string ListenPack { get { return _listen; } }
        public static int ListenVersion { get { return _ver; } }

        // How far the current listen has run, 0..1.
        public static float ListenFrac
        {
            get
            {
                // With a total of 10 and 2.5 seconds left, this gives 1 - 2.5/10 = 0.75.
                if (_listen != null && _total > 0f) return 1f - _left / _total;
                return 0f;
            }
        }

        public static void Listen(string pack, float seconds)
        {
            if (string.IsNullOrEmpty(pack)) { StopListen(); return; }
            if (pack.StartsWith("music:", StringComparison.Ordinal)) pack = pack.Substring(6);
            _listen = pack;
            // A zero or negative length falls back to a 10-second listen.
            _total = seconds > 0f ? seconds : 10f;
            _left = _total;
            _ver++;
        }

        public static void StopListen()
        {
            // Stopping when nothing plays returns early, so the version does not change.
            if (_listen == null) return;
            _listen = null;
            _left = _total = 0f;
            _ver++;
        }

        public static bool Listening(string pack)
        {
            if (_listen == null || string.IsNullOrEmpty(pack)) return false;
            if (pack.StartsWith("music:", StringComparison.Ordinal)) pack = pack.Substring(6);
            return pack == _listen;
        }

        public static void TickListen(float dt)
        {
            if (_listen == null) return;
            _left -= dt;
            // A tick that overshoots below zero still ends the listen on that call.
            if (_left <= 0f) StopListen();
        }
    }
}
