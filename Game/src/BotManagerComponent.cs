/*
 * Launches bot client scenes over time from a setup file. OnStart reads the file named by the
 * SetupFile argument, dropping anything after "//" on each line before parsing the rest as JSON.
 * OnUpdate adds scene time; with a custom list, each "path seconds" entry starts a scene and sets
 * the delay before the next, otherwise botToLaunch bots start waitBeforeLaunch seconds apart using
 * the ReplayFile argument. The public fields are set before each launch and read by
 * BotClientReplayComponent from the BotManager object in the first scene.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
	[Component("BotManagerComponent", true), KeepInHeadlessMode(true)]
	
	public class BotManagerComponent : Component
	{
		public string CurrentBotCredential = "siege_bot_test_";
		public string CurrentBotReplayFile = "";
		public string ClientID = "";
		public string DataCenter = "";
		 
		private double CurrentTime = 0;
		private int CurrentBotID = 1;
		private int botToLaunch = 1;
		private double waitBeforeLaunch = 10;
		private double timeToWait = 0;
		private bool useReplayList = false;
		
		public List<string> invalidRPCCommand = new List<string>();
		
		private List<string> randomReplayFile = new List<string>(); 
		Queue<string> customReplayFile = new Queue<string>();
		
		public override void OnStart()
		{
			base.OnStart();	
			
			LoadBotInfos(GameApplication.Instance.Args.SetupFile);					
		}
		
		public void LoadBotInfos(string file)
		{
			if (File.Exists(file))
			{
			 	IEnumerable<string> lines = File.ReadAllLines(file);
				string json = "";
				foreach(string str in lines)
				{
					// Lines are joined without newlines after the comment text is cut.
					int comment = str.IndexOf("//"); 
					if(comment >=0)
					{
						json += str.Substring(0, comment);
					}
					else
						json += str;
				}
				
				var setup = JsonValue.FromJSONString(json);
				
				// Absent keys keep the defaults of one bot and a 10 second wait.
				if(!setup["botToLaunch"].IsNull())
					botToLaunch =setup["botToLaunch"].AsInt();
				
				if(!setup["waitBeforeLaunch"].IsNull())
					waitBeforeLaunch=setup["waitBeforeLaunch"].AsInt();
				
				if(!setup["randomReplayListFile"].IsNull())
				{
					foreach(var replayFile  in setup["randomReplayListFile"])
					{
						randomReplayFile.Add(replayFile.AsString());
					}	
				}
				if(!setup["customReplayListFile"].IsNull())
				{
					foreach(var replayFile  in setup["customReplayListFile"])
					{
						customReplayFile.Enqueue(replayFile.AsString());
						// List mode is enabled only if the list has at least one entry.
						useReplayList = true;
					}	
				}
				
				if(!setup["invalidRPCCommand"].IsNull())
				{
					foreach(var maskCommand  in setup["invalidRPCCommand"])
					{
						invalidRPCCommand.Add(maskCommand.AsString());
					}	
				}	
				  
				if(!setup["clientID"].IsNull())
				{
					ClientID=setup["clientID"].AsString();
				}	
				
				if(!setup["dataCenter"].IsNull())
				{
					DataCenter=setup["dataCenter"].AsString();
				}	
			}
		}
		
		public override void OnUpdate()
		{
			CurrentTime +=	Scene.DeltaTime.Seconds;
			if(useReplayList)
			{
				// Example: entry "a.replay 5" starts now, and the next entry waits until more than
				// 5 seconds pass; an entry without a space or with a non-integer delay throws.
				if(customReplayFile.Count>0 && timeToWait<CurrentTime)
				{
					
					string nextReplay = customReplayFile.Dequeue();
					var s = nextReplay.Split(' ');

					CurrentBotReplayFile =s[0];
					timeToWait =Convert.ToInt32 (s[1],System.Globalization.CultureInfo.InvariantCulture);
					
					CurrentTime=0;		
					CurrentBotCredential = GameApplication.Instance.Args.BotHostName+"_siege_bot_"+CurrentBotID;
					CurrentBotID++;
					
					StartReplay();
				}
			}
			else
			{
				// Example: 3 bots, 10 s wait: bot 1 starts on the first update, bots 2 and 3 each
				// after more than 10 s, ids 1 to 3.
				if(timeToWait<CurrentTime && CurrentBotID<=botToLaunch )
				{
					timeToWait = waitBeforeLaunch;
					CurrentTime=0;		
					CurrentBotCredential = GameApplication.Instance.Args.BotHostName+"_siege_bot_"+CurrentBotID;
					CurrentBotID++;
					CurrentBotReplayFile = GameApplication.Instance.Args.ReplayFile;
					StartReplay();
				}
				
			}
		}
		
		void StartReplay()
		{
			var scene = new Scene(GameApplication.Instance.Args.Headless, true, true);
			// The scene is loaded and added only in standalone mode.
			if (MainLoop.IsStandalone)
			{
				scene.LoadLevelFromFile("Scenes/Connection.scene", false);
				GameApplication.Instance.Scenes.Add(scene);
			}
		}

	}
}	
