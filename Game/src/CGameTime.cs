/*
 * Tracks one play session at a time and stamps its start and end from the scene's Commander
 * timestamp unless the caller passes an explicit time. StartSession stores the scene, replaces the
 * current session and raises OnSessionStart. EndSession closes that session, raises OnSessionEnd
 * and then clears it. StartSession must run first, because it sets the scene that EndSession reads
 * when no end time is given.
 */
using System;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    public class CGameTime
    {
        public class Session
        {
            public DateTime StartTime { get; private set; }
            public DateTime EndTime { get; set; }

            public TimeSpan? Duration
            {
                // Duration is null until EndTime is set; for example, a start of 10:00 and a close
                // at 10:30 give 30 minutes.
                get { return EndTime != default(DateTime) ? EndTime - StartTime : default(TimeSpan?); }
            }

            public Session()
            {
            }

            public Session(DateTime time)
            {
                StartTime = time;
            }

            public void Close(DateTime time)
            {
                // Only the first close sets the end time, and later calls leave it unchanged.
                if (EndTime == default(DateTime))
                {
                    EndTime = time;
                }
            }
        }

        /////////// EVENT ///////////////

        public event Action<Session> OnSessionStart;

        public event Action<Session> OnSessionEnd;

        private Scene scene;

        private Session _currentSession;

        public Session CurrentSession
        {
            get { return _currentSession; }
            private set { _currentSession = value; }
        }

        public void StartSession(Scene scene, DateTime startTime = default(DateTime))
        {
            this.scene = scene;
            // A new session is made when none exists, when the current one has no start time, or
            // when an explicit start time is passed; otherwise a repeat call keeps the running
            // session and raises no event.
            if (CurrentSession == null || CurrentSession.StartTime == default(DateTime) || startTime != default(DateTime))
            {
                CurrentSession = new Session(startTime != default(DateTime) ? startTime : this.scene.Commander.TimeStamp);
                if (OnSessionStart != null)
                {
                    OnSessionStart(CurrentSession);
                }
            }
        }

        public void EndSession(DateTime endTime = default(DateTime))
        {
            if (CurrentSession != null)
            {
                CurrentSession.Close(endTime != default(DateTime) ? endTime : scene.Commander.TimeStamp);

                if (OnSessionEnd != null)
                {
                    OnSessionEnd(CurrentSession);
                }

                // The session is cleared only after the handlers run, so they still see the closed
                // session.
                CurrentSession = null;
            }
        }
    }
}
