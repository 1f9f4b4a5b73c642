/*
 * Extension methods that decide whether a networked component method should run its body now or
 * route the call elsewhere. Each returns true when the call is being replayed, either because the
 * commander is executing a frame or because RPC.Execute has set the synchronization component's
 * IsExecutingRPC flag. The flag is cleared on the way out. Otherwise the call is wrapped in an RPC
 * or DefenderRPC and then sent as a packet, queued on the commander or held as pending, and the
 * method returns false. A caller can therefore use the result to decide whether to continue its
 * own body.
 */
using Ixtarex.Logs;
using Ixtarex.Sequences;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Engine
{
    public static class ComponentExtentions
    {


        public static bool EnsureDeterministic(this Component component)
        {
            return component.Scene.Synchronization.EnsureDeterministic();
        }

        /// <summary>
        /// Sub-commands are rejected outright. During frame execution the call runs locally. A peer
        /// that controls command flow asks the synchronization component to forward it as a server
        /// command. A server instead caches the arguments and broadcasts the response itself.
        /// </summary>
        public static bool ServerCommand(this Component component, string name, params object[] args)
        {

            if (component.Scene.Commander.IsSubCommand(name))
            {
                return false;
            }

            if (component.Scene.Commander.IsExecutingFrame)
            {
                component.Scene.Synchronization.IsExecutingRPC = false;
                return true;
            }

            if (component.Scene.Synchronization.ControlsCommandFlow)
            {
                // Nulls are swapped for an empty ServerData, whose ID of -1 makes IsNull true.
                // This is needed because RPC.AddArg calls GetType on every argument and would
                // throw on a null.
                for (var i = 0; i < args.Count(); i++)
                {
                    if (args[i] == null)
                    {
                        args[i] = new ServerData();
                    }
                }
                component.Scene.Synchronization.RequestServerCommand(new RPC(name, component, args));
            }
            else if (component.Scene.Synchronization.IsServer)
            {
                // This is true when at least one argument is a real value rather than an empty
                // placeholder. For example, args (null, new ServerData()) gives false, so nothing
                // is sent and the method returns false, while args (5) gives true.
                if (args.Any(x => x != null
                    && (x.GetType() != typeof(ServerData)
                        || x is ServerData && !((ServerData)x).IsNull)))
                {
                    // Every argument, including nulls, gets a fresh ID from the ServerData
                    // counter. Its value is stored in the scene's CachedServerData under that ID,
                    // so the inner RPC carries handles instead of the values.
                    var cachedServerData = new List<ServerData>(args.Count());

                    foreach (var arg in args)
                    {
                        cachedServerData.Add(new ServerData(component.Scene, arg));
                    }

                    RPCPacket packet = NetworkPacket.CreatePacket(component.Scene, NetworkPacketType.RPC) as RPCPacket;

                    // Because of params, the outer RPC gets two arguments for the synchronization
                    // component's ServerCommandResponse method: the inner RPC built from cached
                    // handles, and the original args array.
                    packet.BitStream.Write(new RPC("ServerCommandResponse", component.Scene.Synchronization, new RPC(name, component, cachedServerData.ToArray()), args));
                    component.Scene.Synchronization.SendPacket(packet, null, NetworkComponent.PacketType.Reliable, SynchronizationComponent.Protocol.AUTO);

                    return true;
                }
                else
                {
                    return false;
                }
            }


            return false;
        }

        /// <summary>
        /// When the application is not running or the scene has no synchronization component, this
        /// returns true so the method simply runs locally.
        /// </summary>
        public static bool RPC(this Component component, string name, params object[] args)
        {

            if (!GameApplication.Instance.IsRunning || component.Scene == null || component.Scene.Synchronization == null)
            {
                return true;
            }

            if (component.Scene.Synchronization != null)
            {
                // The flag is cleared here, so only the first guarded call inside the invoked
                // method sees it. A further RPC call made from that body is sent as a packet
                // instead of being run.
                if (component.Scene.Synchronization.IsExecutingRPC)
                {
                    component.Scene.Synchronization.IsExecutingRPC = false;

                    // Execute the RPC
                    return true;
                }
                else
                {
                    RPCPacket packet = NetworkPacket.CreatePacket(component.Scene, NetworkPacketType.RPC) as RPCPacket;

                    // send RPC to server
                    packet.BitStream.Write(new RPC(name, component, args));
                    component.Scene.Synchronization.SendPacket(packet, null, NetworkComponent.PacketType.Reliable, SynchronizationComponent.Protocol.AUTO);
                }
            }

            return false;

        }

        /// <summary>
        /// Behaves like RPC, except the packet carries a DefenderRPC, so the receiver gets that
        /// runtime type.
        /// </summary>
        public static bool DefenderRPC(this Component component, string name, params object[] args)
        {
            if (!GameApplication.Instance.IsRunning || component.Scene == null || component.Scene.Synchronization == null)
            {
                return true;
            }

            if (component.Scene.Synchronization != null)
            {
                if (component.Scene.Synchronization.IsExecutingRPC)
                {
                    component.Scene.Synchronization.IsExecutingRPC = false;

                    // Execute the RPC
                    return true;
                }
                else
                {
                    RPCPacket packet = NetworkPacket.CreatePacket(component.Scene, NetworkPacketType.RPC) as RPCPacket;

                    // send RPC to server
                    packet.BitStream.Write(new DefenderRPC(name, component, args));
                    component.Scene.Synchronization.SendPacket(packet, null, NetworkComponent.PacketType.Reliable, SynchronizationComponent.Protocol.AUTO);
                }
            }

            return false;

        }

        /// <summary>
        /// During frame execution the body runs. Otherwise the call is queued on the commander only
        /// when this peer controls command flow, and the result is false in both of the remaining
        /// cases.
        /// </summary>
        public static bool Command(this Component component, string name, params object[] args)
        {
            component.Scene.Commander.IsSubCommand(name);

            if (component.Scene.Commander.IsExecutingFrame)
            {
                component.Scene.Synchronization.IsExecutingRPC = false;
                return true;
            }

            if (component.Scene.Synchronization.ControlsCommandFlow)
            {
                component.Scene.Commander.AddCommand(new RPC(name, component, args));
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// This only acts when command flow is AttackingClientControlled; in any other mode it
        /// returns false. A client that is neither server nor flow controller forwards the call
        /// through DefenderRPC and returns that method's result. The flow controller queues a
        /// DefenderRPC as a command.
        /// </summary>
        public static bool DefenderCommand(this Component component, string name, params object[] args)
        {
            if (component.Scene.Synchronization.CommandFlow != SynchronizationComponent.CommandFlowType.AttackingClientControlled)
            {
                return false;
            }
            component.Scene.Commander.IsSubCommand(name);

            if (component.Scene.Commander.IsExecutingFrame)
            {
                component.Scene.Synchronization.IsExecutingRPC = false;
                return true;
            }

            if (!component.Scene.Synchronization.IsServer && !component.Scene.Synchronization.ControlsCommandFlow)
            {
                return component.DefenderRPC(name, args);
            }

           

            if (component.Scene.Synchronization.ControlsCommandFlow)
            {
                component.Scene.Commander.AddCommand(new DefenderRPC(name, component, args));
                
            }
            else
            {
                return false;
            }
            return false;
        }

 /// <summary>
 /// Same gating as DefenderCommand, but a non-controlling client stores the DefenderRPC in the
 /// synchronization component's pending defending-client list instead of sending it immediately.
 /// </summary>
 public static bool DefenderCommandDeploy(this Component component, string name, params object[] args)
        {
            if (component.Scene.Synchronization.CommandFlow != SynchronizationComponent.CommandFlowType.AttackingClientControlled)
            {
                return false;
            }
            component.Scene.Commander.IsSubCommand(name);

            if (component.Scene.Commander.IsExecutingFrame)
            {
                component.Scene.Synchronization.IsExecutingRPC = false;
                return true;
            }

            if (!component.Scene.Synchronization.IsServer && !component.Scene.Synchronization.ControlsCommandFlow)
            {
                component.Scene.Synchronization.AddPendingDefendingClientRPC(new DefenderRPC(name, component, args));
                return false;
            }
           

            if (component.Scene.Synchronization.ControlsCommandFlow)
            {
                component.Scene.Commander.AddCommand(new DefenderRPC(name, component, args));
            }
            else
            {
                return false;
            }
            return false;
        }


    }
}
