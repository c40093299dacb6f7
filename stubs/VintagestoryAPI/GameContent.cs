// Stand-in for the game's content (Vintagestory.GameContent): only the members that the mod calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntitySpawner : BlockEntity
    {
        public BESpawnerData Data = new();
    }

    public class BESpawnerData
    {
        /// <summary>Codes of the entities this spawner makes, such as game:trader-male-agriculture.</summary>
        public string[] EntityCodes = Array.Empty<string>();
    }
}
