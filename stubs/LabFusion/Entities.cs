// Stand-in for LabFusion's network entities: props the host registers, numbered from 1 in registration order.
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Interaction;

namespace LabFusion.Entities
{
    public sealed class NetworkEntity
    {
        readonly List<object> _extenders = new();
        internal NetworkEntity(ushort id) { ID = id; }
        public ushort ID { get; }
        public T GetExtender<T>() where T : class
        {
            foreach (var e in _extenders) if (e is T t) return t;
            return null;
        }
        internal void AddExtender(object e) => _extenders.Add(e);
    }

    public interface IMarrowEntityExtender
    {
        MarrowEntity MarrowEntity { get; }
        static MarrowEntityCache Cache { get; } = new();
    }

    public sealed class MarrowEntityCache
    {
        readonly Dictionary<MarrowEntity, NetworkEntity> _map = new(ReferenceEqualityComparer.Instance);
        public bool TryGet(MarrowEntity entity, out NetworkEntity networkEntity)
        {
            networkEntity = null;
            return entity is not null && _map.TryGetValue(entity, out networkEntity);
        }
        internal void Add(MarrowEntity entity, NetworkEntity networkEntity) => _map[entity] = networkEntity;
        internal void Clear() => _map.Clear();
    }

    public sealed class NetworkProp : IMarrowEntityExtender
    {
        internal NetworkProp(MarrowEntity entity) { MarrowEntity = entity; }
        public MarrowEntity MarrowEntity { get; }
    }

    public sealed class EntityCollection
    {
        readonly Dictionary<ushort, NetworkEntity> _byId = new();
        public NetworkEntity GetEntity(ushort id) => _byId.TryGetValue(id, out var e) ? e : null;
        internal void Add(NetworkEntity e) => _byId[e.ID] = e;
        internal int Count => _byId.Count;
        internal void Clear() => _byId.Clear();
    }

    public sealed class EntityIDManager
    {
        public EntityCollection RegisteredEntities { get; } = new();
    }

    public static class NetworkEntityManager
    {
        public static EntityIDManager IDManager { get; } = new();

        /// Host side: gives the prop the next id (1, 2, ...), so copies of one level built in the same order agree.
        public static ushort RegisterProp(MarrowEntity entity)
        {
            // Ids here only count up from the number already registered, and none is freed except
            // by Clear, whereas LabFusion's server hands out entity ids and frees them when
            // entities are unregistered.
            var ne = new NetworkEntity((ushort)(IDManager.RegisteredEntities.Count + 1));
            ne.AddExtender(new NetworkProp(entity));
            IDManager.RegisteredEntities.Add(ne);
            IMarrowEntityExtender.Cache.Add(entity, ne);
            return ne.ID;
        }

        internal static void Clear()
        {
            IDManager.RegisteredEntities.Clear();
            IMarrowEntityExtender.Cache.Clear();
        }
    }
}
