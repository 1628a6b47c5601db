// Stand-in for LabFusion as a loaded mod: starts the lobby from the settings and dispatches arriving messages each frame.
using System;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using MelonLoader;

[assembly: MelonInfo(typeof(LabFusion.FusionMod), "LabFusion", "1.0.0", "AOTPack stand-ins")]

namespace LabFusion
{
    public sealed class FusionMod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            if (NetworkLayerManager.StartFromEnvironment())
                LoggerInstance.Msg("Lobby up as player " + NetworkLayerManager.LocalId);
        }

        public override void OnUpdate()
        {
            while (NetworkLayerManager.TryReceive(out ReceivedMessage m))
            {
                if (!ModuleMessageManager.TryGet(m.Handler, out ModuleMessageHandler h))
                {
                    LoggerInstance.Warning("No handler " + m.Handler + " for a message from " + m.Sender);
                    continue;
                }
                try { h.Handle(m); }
                catch (Exception e) { LoggerInstance.Error("Handler " + m.Handler + " failed: " + e.Message); }
            }
        }
    }
}
