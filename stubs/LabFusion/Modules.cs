// Stand-in for LabFusion's module SDK: modules and their message handlers, registered by type.
using System;
using System.Collections.Generic;
using LabFusion.Network;

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public abstract ConsoleColor Color { get; }
        protected virtual void OnModuleRegistered() { }
        internal void Register() => OnModuleRegistered();
    }

    public static class ModuleManager
    {
        static readonly List<Module> _modules = new();

        public static void RegisterModule<T>() where T : Module, new()
        {
            var m = new T();
            _modules.Add(m);
            m.Register();
        }
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    // Handlers live for the whole process, as the modules that register them do.
    public static class ModuleMessageManager
    {
        static readonly Dictionary<string, ModuleMessageHandler> _handlers = new();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
            => _handlers[typeof(T).FullName] = new T();

        internal static bool IsRegistered(Type handler) => _handlers.ContainsKey(handler.FullName);

        internal static bool TryGet(string name, out ModuleMessageHandler handler) => _handlers.TryGetValue(name, out handler);
    }
}
