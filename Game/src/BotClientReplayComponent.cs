/*
 * Drives a bot client from a recorded replay. On start it takes the replay file, credential and
 * excluded RPC names either from the BotManagerComponent in the first scene (when a setup file is
 * given) or from command-line arguments, then subscribes to commander, scene, portal and room
 * events. Replay frames are filtered by the excluded names and queued in framesToReplay. Each time
 * the user scene loads, the frames before the next frame zero are pushed into the commander. In
 * headless mode a portal login starts a chain of requests (profile, matchmaking, room connection),
 * and with no replay the component records executed frames for saving.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixtarex.Engine;

namespace Game
{
	[Component("BotClientReplay", true), KeepInHeadlessMode(true)]
	public class BotClientReplayComponent : Component
	{
		/// <summary>
		/// Gates every handler and OnStop; cleared for servers, non-Windows platforms, or a setup
		/// file without a usable BotManager.
		/// </summary>
		bool isInitialize=true;
		bool isMultipleClientPerProcess=false;
		
		/// <summary>
		/// Executed frames collected in Record mode; Serialize turns them into a Replay.
		/// </summary>
		Queue<CommanderComponent.Frame> frames = new Queue<CommanderComponent.Frame>();
		/// <summary>
		/// Filtered replay frames waiting to be fed; FeedReplayData replaces this queue with the
		/// frames it did not consume.
		/// </summary>
		Queue<CommanderComponent.Frame> framesToReplay = new Queue<CommanderComponent.Frame>();
		/// <summary>
		/// First LoadLevel command of the first queued frame zero; its fourth argument supplies the
		/// profile fields.
		/// </summary>
		RPC initialFrameZeroCommand = null;
		bool isFeedingReplayData = false;
		bool isReplayLoaded = false;
		
		string replayFile = null;
		Replay replayToPlay;
		public ReplayComponent.ReplayModeType ReplayMode {get;private set;}
		
		/// <summary>
		/// Stays true until the user scene first loads; after that every scene load feeds data.
		/// </summary>
		bool skipUntilUserScene = true;
		
		
		bool profileWasSent = false;
		/// <summary>
		/// Flips on each SendReplayFrameZero call, so only every second frame zero is replaced.
		/// </summary>
		bool needToSendFrameZero = false;
		
		bool isReplayOver = false;
		
		
		string botCredential = "siege_test_bot_01";
		
		List<string> invalidRPCCommand = new List<string>();
		
		public override void OnStart()
		{
			
			// ignore it in server mode
			if (Scene.IsServer())
			{
				isInitialize = false;
				return;
			}
			
			if ( System.Environment.OSVersion.Platform != PlatformID.Win32Windows &&
			     System.Environment.OSVersion.Platform != PlatformID.Win32NT )
			{
				isInitialize = false;
				return;
			}
			base.OnStart();
			string hostName ="";
			string Port ="";
			string DC ="";
			
			// With a setup file, configuration comes from the BotManager object in Scenes[0], and
			// the component stays disabled unless that object and its component exist.
			if(!string.IsNullOrEmpty(GameApplication.Instance.Args.SetupFile))
			{
				
				var manager =GameApplication.Instance.Scenes[0].Root.GetChildByName("BotManager");
				isInitialize = false;
				if(manager!=null)
				{
					var botManager = manager.GetComponent<BotManagerComponent>();
					if(botManager!=null)
					{
						// SetReplayFile ignores a path that does not exist, leaving the mode
						// unchanged.
						SetReplayFile(botManager.CurrentBotReplayFile);
						SetBotCredential( botManager.CurrentBotCredential);
						isInitialize = true;
						isMultipleClientPerProcess = true;
						hostName = botManager.ClientID;
						DC = botManager.DataCenter;
						// The manager's list instance itself is assigned, so later additions on
						// either side are seen by both.
						invalidRPCCommand = botManager.invalidRPCCommand;
					
					}
				}	
				
			}
			else
			{
				if(!string.IsNullOrEmpty(GameApplication.Instance.Args.ReplayFile))
				{
					SetReplayFile(GameApplication.Instance.Args.ReplayFile);
				}
				
				if(!string.IsNullOrEmpty(GameApplication.Instance.Args.Credential))
				{
					SetBotCredential(GameApplication.Instance.Args.Credential);		
				}
				if(!string.IsNullOrEmpty(GameApplication.Instance.Args.InvalidRPCCommand))
				{	
					ParseInvalidRPCCommandArgs(GameApplication.Instance.Args.InvalidRPCCommand);
				}
			}
			
				if(isInitialize == false)
					return;
			

			// In headless mode the ClientID and DataCenter arguments override the manager's
			// values.
			if(Scene.Headless)
			{
				if(!string.IsNullOrEmpty(GameApplication.Instance.Args.ClientID))
				{			
					hostName = GameApplication.Instance.Args.ClientID;
				}
				
				if(!string.IsNullOrEmpty(GameApplication.Instance.Args.DataCenter))
				{
					DC = GameApplication.Instance.Args.DataCenter;
				}
				// The portal is set up only when a colon appears after the first character; Port
				// receives the text before the colon, e.g. "a:b" gives "a", while the full string
				// is passed as host.
				if(hostName!="" && hostName.IndexOf(":")>0)
				{
					Port = hostName.Substring(0,hostName.IndexOf(":"));
				
					Scene.GamePortal.InitGamePortalComponent(hostName,Port,DC); 
				}
 
			}
 
			// No replay file and none pending means this client records instead of playing.
			if(replayFile == null && replayToPlay == null)
			{
				ReplayMode = ReplayComponent.ReplayModeType.Record;		
				needToSendFrameZero = false;
			}

			Scene.Commander.FrameExecuted += Commander_FrameExecuted;
			Scene.Commander.FrameAdded += Commander_FrameAdded;
			Scene.LoadedScene += Scene_LoadedScene;
			Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
			Scene.RoomClient.DisconnectedFromServer += DisconnectedFromServer;
			
			if(replayFile != null)
			{
				// LoadReplay switches to Play, and the command flow is set to input only while
				// replaying.
				LoadReplay(Replay.FromFile(replayFile, Scene.SceneSerializers));
				Scene.Synchronization.CommandFlow = SynchronizationComponent.CommandFlowType.InputOnly;
				
				if(Scene.Headless)
				{
					// Login is the first step of the request chain handled in
					// GamePortal_RequestCompleted.
					GamePortalLogin();		
				}
			}
			
			
		}
		
		public override void OnStop()
		{
			// Unsubscribes only when OnStart reached the subscriptions, which happens exactly when
			// isInitialize stayed true.
			if (isInitialize == false)
				return;

			Scene.Commander.FrameAdded -= Commander_FrameAdded;
 			Scene.Commander.FrameExecuted -= Commander_FrameExecuted;
			Scene.LoadedScene -= Scene_LoadedScene;
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;
			Scene.RoomClient.DisconnectedFromServer -= DisconnectedFromServer;

		}
		
		void Commander_FrameExecuted(Object sender, CommanderComponent.Frame frame)
		{
			if (isInitialize == false)return;		
			if(System.Environment.OSVersion.Platform == PlatformID.Win32Windows || 
				System.Environment.OSVersion.Platform == PlatformID.Win32NT )
			{
				if (ReplayMode == ReplayComponent.ReplayModeType.Record)			
					frames.Enqueue(frame);
			}
		}
		
		
		public void Commander_FrameAdded(Object sender, CommanderComponent.Frame frame)
		{
			if (isInitialize == false)return;
			// SendReplayFrameZero returns false on the first call, so the commander is reset only
			// when a replay frame zero was actually sent instead.
			if (frame.FrameId == 0 && SendReplayFrameZero())
			{
				Scene.Commander.Reset();
			}
			
		}
		
		
		void Scene_LoadedScene(Object sender, EventArgs e)
		{
			if (isInitialize == false)return;
			Scene scene = (Scene)sender;
			// Only the path "Scenes/User.scene" counts as the user scene.
			FeedReplayData(scene.CurrentLevelPath == "Scenes/User.scene");
		}
		
		
		public bool IsReplayModePlay()
		{
			return ReplayMode == ReplayComponent.ReplayModeType.Play;
		}
		
		public void SetReplayFile(string filePath)
		{
			if (File.Exists(filePath))
			{
				replayFile = filePath ;
				ReplayMode = ReplayComponent.ReplayModeType.Play;
			}
		}
		
		public void SetBotCredential(string botCred)
		{
			botCredential = botCred;
		}
		
		public void FeedReplayData(bool isUserScene)
		{
			if (ReplayMode == ReplayComponent.ReplayModeType.Record) return;

			// Scene loads before the first user scene feed nothing.
			if (!isUserScene && skipUntilUserScene)
			{
				return;
			}

			skipUntilUserScene = false;

			// Example: queued ids 0,1,2,0,1 pass frames 1 and 2 to the commander and skip the
			// first 0; the second 0 stops pass-through, so 0,1 stay queued for the next user-scene
			// load.
			bool hasReceivedInitLevel = false;
			bool passThrough = true;

			var newFramesToReplay = new Queue<CommanderComponent.Frame>();

			while (framesToReplay.Count > 0)
			{
				var frame = framesToReplay.Dequeue();
				if (frame.FrameId == 0)
				{
					if (hasReceivedInitLevel)
					{
						passThrough = false;
					}
					hasReceivedInitLevel = true;
				}

				if (passThrough)
				{
                    if (frame.FrameId != 0) Scene.Commander.AddFrame(frame);
				}
				else
				{
					newFramesToReplay.Enqueue(frame);
				}
			}

			framesToReplay = newFramesToReplay;
			isFeedingReplayData = false;

		}
		
		public override void OnUpdate()
		{
			
			if (isInitialize == false)
				return;
			
			base.OnUpdate();
			
			// A replay loaded before the application was running is initialised on the first
			// update, and the profile is sent once if the login path has not already sent it.
			if (ReplayMode == ReplayComponent.ReplayModeType.Play && replayToPlay != null)
			{
				InitializeReplay(replayToPlay);
				replayToPlay = null;
				if(!profileWasSent)
					SendReplayProfile();
			}
			
		}
		
		
		public override void OnConstantUpdate()
		{
			// End-of-replay detection runs only for headless clients.
			if (isInitialize == false || !Scene.Headless )
				return;
			
			base.OnConstantUpdate();
	
			{
				if (ReplayMode == ReplayComponent.ReplayModeType.Play)
				{
					// The replay counts as over once the commander has no future frames and
					// nothing is left to feed; the flag is set only once.
					if (Scene.Commander.FutureFrames.Count == 0 && framesToReplay.Count == 0 && !isReplayOver)
					{	
						
						isReplayOver = true;
					}
				}
			}
  		}

		public void SaveReplayToFile(string path)
		{
			// FileMode.Create overwrites an existing file; the bytes are the packed bit stream of
			// the recorded frames.
			using (var fs = new FileStream(path, FileMode.Create))
			{
				var replay = Serialize();
				var replayBits = replay.Serialize(new BitStream(Scene.SceneSerializers));
				var replayBytes = replayBits.Pack();

				fs.Write(replayBytes, 0, replayBytes.Length);
			}
		}

		public Replay SaveReplay()
		{
			return Serialize();
		}

		public void LoadReplay(Replay replay)
		{
			ReplayMode = ReplayComponent.ReplayModeType.Play;
			Deserialize(replay);
		}

		Replay Serialize()
		{
			var replay = new Replay();
			foreach (var frame in frames)
				replay.AddFrame(frame);
			return replay;
		}

		void Deserialize(Replay replay)
		{
			// Before the application runs, the replay is parked in replayToPlay and OnUpdate
			// initialises it later.
			if (GameApplication.Instance.IsRunning)
			{
				InitializeReplay(replay);
			}
			else
			{
				replayToPlay = replay;
			}
		}
		
		void InitializeReplay(Replay replay)
		{
			// The initialization frame comes first, then the recorded frames, skipping nulls; a
			// frame holding any excluded command name is dropped whole.
			foreach (var frame in new[] { replay.InitializationFrame }.Concat(replay.Frames).Where(x => x != null))
			{
				var is_valid=true;
				foreach (var command in frame.Commands)
				{
					if(invalidRPCCommand.Contains(command.Name))
					{
						is_valid=false;
					}
					
					
				}
				if(is_valid)
					framesToReplay.Enqueue(frame);
				
			}
			
			// Only the first queued frame zero is searched; if it has no LoadLevel,
			// initialFrameZeroCommand keeps its previous value.
			foreach (var frame in framesToReplay)
			{
				if (frame.FrameId == 0)
				{
					foreach (var command in frame.Commands)
					{
						if(command.Name == "LoadLevel")
						{
							initialFrameZeroCommand = command;
							break;
						}
					}
					break;
				}
			}
		}
		
		public string GetProfileLoadLevelArgument(string key)
		{
			int i=0;
			// Returns the key's bytes from the fourth argument, decoded with Encoding.Default;
			// fewer than four arguments gives null, and a missing key throws KeyNotFoundException.
			foreach(dynamic arg in initialFrameZeroCommand.Args)
			{
				if(i==3)
				{
					Dictionary<string, byte[]> dictionary = arg;
				
					return Encoding.Default.GetString(dictionary[key]);
				}
				i++;
			}
			return null;
		}
		

		public void GamePortalLogin()
		{
			var loginRequest = new GamePortalRequest("login");

			loginRequest.AddArgument("username", botCredential);
			loginRequest.AddArgument("password", botCredential);
			loginRequest.AddArgument("credentialType", "anonymous");
			loginRequest.Type = GamePortalRequest.RequestType.Https;
			loginRequest.SendSessionRequired = false;
			Scene.GamePortal.SendRequest(loginRequest);
			
			
		}
		
		public void SendReplayProfile()
		{
			var createPVPRequest = new GamePortalRequest("createPVPAccount");

			createPVPRequest.SendSessionRequired = true;
			createPVPRequest.ReceiveSessionRequired = false;

			// Build, Attack and Profile come from the replay's LoadLevel dictionary, and
			// PlayerLevel is fixed at "1".
			createPVPRequest.AddArgument("Build", GetProfileLoadLevelArgument("Build"));
			createPVPRequest.AddArgument("Attack", GetProfileLoadLevelArgument("Attack"));
			createPVPRequest.AddArgument("Profile", GetProfileLoadLevelArgument("Profile"));
			createPVPRequest.AddArgument("PlayerLevel",  "1");
			createPVPRequest.Type = GamePortalRequest.RequestType.Https;
			Scene.GamePortal.SendRequest(createPVPRequest);
			
			profileWasSent = true;
		}
		
		void GamePortal_RequestCompleted(GamePortalRequest request)
		{
			// Chain: login leads to createPVPAccount if a LoadLevel command exists; its success
			// starts the room client and, when headless, matchmaking; matchmaking's response.room
			// is then joined. Non-zero response codes end the chain.
			if (request.ResponseCode == 0)
			{			
				if(request.Request == "login")
				{
					if(initialFrameZeroCommand != null)
						SendReplayProfile();
					
				}
				else if ( request.Request == "createPVPAccount")
				{
					var args=GameApplication.Instance.Args;
					Scene.RoomClient.StartClient(args.ClientMode, args.Port, null);
					if(Scene.Headless)
					{
						var matchmaking = new GamePortalRequest("matchmaking");
						matchmaking.Type = GamePortalRequest.RequestType.Https;
						Scene.GamePortal.SendRequest(matchmaking);
					}
					
				}
				else if ( request.Request == "matchmaking")
				{	
					if(Scene.Headless)
					{
						Scene.RoomClient.ConnectToServer(request.ResponseJson["response"]["room"].ToString(), RoomClientComponent.RoomType.PVPDuelRoom);
					}
				}
			}
			else
			{
				
			}
		}
		
		public bool SendReplayFrameZero()
		{
			// Example: the first call sets the flag and returns false; the second clears it and
			// sends the first queued frame zero, returning true; a third behaves like the first.
			if (!needToSendFrameZero)
			{
				needToSendFrameZero = true;
				return false;
			}
			needToSendFrameZero = false;
			foreach(var frame in framesToReplay)
			{
				if (frame.FrameId == 0)
				{
					SendCustomFrameZero(frame);
					return true;
				}
			}
			return false;
			
		}
		
		
		private void ParseInvalidRPCCommandArgs(string param)
		{
			// Split on commas without trimming, so "A, B" yields "A" and " B".
			string[] result = param.Split(',');
			foreach (string s in result)
			{
				invalidRPCCommand.Add(s);
			}
	
	
		}
		
		private void DisconnectedFromServer(Object sender)
		{
		}
		
		public void SendCustomFrameZero(CommanderComponent.Frame frameZero)
		{
			// Sends frame zero as an RPC to SetCustomFrameZero on the receiving side.
			var packet = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
			packet.BitStream.Write( new RPC( "SetCustomFrameZero", this, frameZero));
        	Scene.Synchronization.SendPacket(packet);
		}
		
		[RPC]
		public void SetCustomFrameZero(CommanderComponent.Frame frameZero)
		{
			// Only a server acts on it, re-sending the frame as an initialization frame.
			if (Scene.IsServer())
			{
				Scene.Synchronization.SendFrame(new SynchronizationComponent.InitializationFrame(frameZero));								
			}
			
		}
	}

}
