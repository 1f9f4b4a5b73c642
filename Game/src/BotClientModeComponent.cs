/*
 * Runs a bot client that sends a replay profile once login data comes back. OnStart registers a
 * "login" listener on the room client and subscribes to its ServiceData event and to
 * synchronization errors. When a ServiceData named "login" arrives, SendReplayProfile forwards the
 * request to the global BotClientReplayComponent. Synchronization errors are received by an empty
 * handler. OnStop removes both event handlers.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Meta/Bot Client Mode", true)]
    [KeepInHeadlessMode(false)]

    public class BotClientModeComponent : Component
    {
        #region Component Methods
        public override void OnStart()
        {
            Scene.RoomClient.AddListener("login");

            Scene.RoomClient.ServiceData += RoomClient_ServiceData;

            Scene.Synchronization.OnError += Synchronization_OnError;
        }

        void Synchronization_OnError(object sender, int module, int errorCode, string title, string message, string debugInfo, bool disconnect)
        {
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
        }

        public override void OnStop()
        {
            // This removes the same handlers OnStart added, so a stopped component no longer
            // reacts to room or synchronization events.
            Scene.Synchronization.OnError -= Synchronization_OnError;

            Scene.RoomClient.ServiceData -= RoomClient_ServiceData;
        }
        #endregion

        #region Scene
        static void Scene_LoadedScene(object sender, System.EventArgs e)
        {
        }

        #endregion

        #region callbacks

        private void ProcessError(JsonValue responseJson)
        {
        }

        private void ProcessResponse(JsonValue responseJson)
        {
        }

        private void RoomClient_ServiceData(object sender, ServiceData ServiceData)
        {
            // Only service data named "login" starts the replay profile send; every other name is
            // ignored.
            if (ServiceData.GetName() == "login")
            {
                SendReplayProfile();
            }
        }

        public void SendReplayProfile()
        {
            // If no global replay component exists, nothing is sent and no error is raised.
            BotClientReplayComponent replay = Scene.GetGlobalComponent<BotClientReplayComponent>();
            if (replay != null)
            {
                replay.SendReplayProfile();
            }
        }

        #endregion
    }
}
