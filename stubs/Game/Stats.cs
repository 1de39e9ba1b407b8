// Stand-in for the game's stats (PerfectRandom.Sulfur.Core.Stats): attributes, their assets and
// the containers that name them. It holds what the host puts in it.
namespace PerfectRandom.Sulfur.Core.Stats
{
    public enum ItemAttributes { NONE, Damage, Durability, Spread, RepairSpecificHealth }

    public enum EntityAttributes { NONE, REAL_HEALTH, MaxHealth, Movespeed, Bleeding, Burning, Poisoned }

    public sealed class ItemAttribute : UnityEngine.ScriptableObject
    {
        public bool showInItemDescription;
        public bool simplifiedModAmount;
        public string simplifiedIncreaseString;
        public string simplifiedDecreaseString;
        public string itemDescriptionName;
    }

    public sealed class EntityAttribute : UnityEngine.ScriptableObject
    {
        public bool hideFromItemDescriptions;
        public string itemDescriptionName;
    }

    public sealed class ItemConsumeContainer
    {
        public ItemAttributes attribute;
        public float value;
    }

    public sealed class BuffDefinition
    {
        public EntityAttributes attributeId;
    }

    public sealed class ApplyStatusContainer
    {
        public EntityAttributes status;
    }

    public sealed class ModifierContainer
    {
        public EntityAttributes attribute;
    }
}
