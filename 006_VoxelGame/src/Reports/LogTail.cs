using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace VoxelGame.Reports
{
    /// <summary>
    /// The messages of the game's Unity log this session, kept in memory so they can be sent along
    /// with a report: the first ones up to <see cref="HeadCapacity"/> characters, and the latest
    /// ones up to <see cref="Capacity"/> characters.
    /// <para>
    /// <see cref="Listen"/> hooks <see cref="Game"/> into Unity's log when the runtime starts.
    /// </para>
    /// </summary>
    public sealed class LogTail
    {
        /// <summary>Longest the game's log gets, in UTF-16 characters.</summary>
        public const int DefaultCapacity = 400000;
        /// <summary>
        /// How much of the session's start the game's log keeps apart, for when the messages in
        /// between no longer fit, in UTF-16 characters.
        /// </summary>
        public const int DefaultHeadCapacity = 4000;
        /// <summary>The game's log, at <see cref="DefaultCapacity"/>.</summary>
        public static LogTail Game { get; private set; } = new(DefaultCapacity);

        private readonly object _lock = new();
        private readonly Queue<string> _messages = new();
        private readonly StringBuilder _head = new();
        private bool _headFull;
        private int _length;

        /// <param name="capacity">Longest a <see cref="Text"/> gets, in UTF-16 characters.</param>
        /// <param name="headCapacity">
        /// Longest a <see cref="Head"/> gets, in UTF-16 characters; zero keeps no head.
        /// </param>
        public LogTail(int capacity, int headCapacity = 0)
        {
            if (capacity < 1) {
                throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Keep at least one character.");
            }
            Capacity = capacity;
            HeadCapacity = Math.Max(0, headCapacity);
            // With no head, the head counts as full from the start, so nothing is ever copied into
            // it.
            _headFull = HeadCapacity == 0;
        }
        public int Capacity { get; }
        /// <summary>Longest a <see cref="Head"/> gets, in UTF-16 characters; apart from <see cref="Capacity"/>.</summary>
        public int HeadCapacity { get; }
        /// <summary>What was logged first this session, up to <see cref="HeadCapacity"/> characters.</summary>
        public string Head { get { lock (_lock) return _head.ToString(); } }
        /// <summary>
        /// Whether a message has been dropped to keep the log within <see cref="Capacity"/>.
        /// </summary>
        public bool HasDropped { get; private set; }
        /// <summary>
        /// What a report sends: the head, a line saying that something between it and the rest was
        /// left out, and the rest behind it; <see cref="Text"/> alone when nothing was dropped or
        /// there is no head.
        /// </summary>
        public string ForReport()
        {
            lock (_lock) {
                // The head, HasDropped and the messages are read under one lock, so all three
                // belong to the same moment.
                string tail = string.Concat(_messages);
                return HasDropped && _head.Length > 0
                    ? $"{_head}… (the log between the session's start and its last messages left out) …\n{tail}"
                    : tail;
            }
        }

        public string Text { get { lock (_lock) return string.Concat(_messages); } }

        /// <summary>Keeps a message as it is logged, with its stack trace for errors, asserts, and exceptions.</summary>
        public void Add(string message, string stackTrace, LogType type, DateTime time)
        {
            var line = new StringBuilder();
            line.Append(time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append(" [").Append(type)
                .Append("] ").Append(message).Append('\n');
            // Only plain logs and warnings leave their stack traces out.
            if (type is not (LogType.Log or LogType.Warning) && !string.IsNullOrEmpty(stackTrace)) {
                line.Append(stackTrace.TrimEnd()).Append('\n');
            }
            Append(line.ToString());
        }

        public void Append(string message)
        {
            if (string.IsNullOrEmpty(message)) {
                return;
            }
            if (message.Length > Capacity) {
                int cut = message.Length - Capacity;
                // Keeps the last Capacity characters. If the first kept one is the low half of a
                // pair, it goes too. With Capacity 10, a 12-character message gives cut 2, or 3
                // when a pair is split.
                if (char.IsLowSurrogate(message[cut])) {
                    cut++;
                }
                message = message[cut..];
            }
            lock (_lock) {
                if (!_headFull) {
                    // A message goes into the head only whole. The first message that does not fit
                    // closes the head for good, even if a later, shorter one would fit.
                    if (_head.Length + message.Length <= HeadCapacity) {
                        _head.Append(message);
                    } else {
                        // Once a message no longer fits, the head stays as it is, so it only holds the session's start.
                        _headFull = true;
                    }
                }
                _messages.Enqueue(message);
                _length += message.Length;
                // Every message is at most Capacity long by now, so the loop always stops with the
                // newest message kept.
                while (_length > Capacity) {
                    _length -= _messages.Dequeue().Length;
                    HasDropped = true;
                }
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Listen()
        {
            // Unsubscribing first keeps it from being subscribed twice.
            Application.logMessageReceivedThreaded -= OnLogMessage;
            // A new instance each time drops messages from an earlier play session when the domain
            // is not reloaded.
            Game = new LogTail(DefaultCapacity, DefaultHeadCapacity);
            Application.logMessageReceivedThreaded += OnLogMessage;
        }

        /// <summary>
        /// Unity may call logMessageReceivedThreaded from any thread, which is why Append and the
        /// readers take the lock.
        /// </summary>
        private static void OnLogMessage(string message, string stackTrace, LogType type) =>
            Game.Add(message, stackTrace, type, DateTime.Now);
    }
}
