// Stand-in for the game's modding API (Vintagestory.API.Common, .MathTools, .Config), not the game:
// only the types and members that HandToHandMod calls, written from those calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>The game makes one instance for the server and one for each client.</summary>
    public abstract class ModSystem
    {
        public virtual void StartServerSide(ICoreServerAPI api)
        {
        }

        public virtual void StartClientSide(ICoreClientAPI api)
        {
        }
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }

        /// <summary>On a client, null while the player is beyond that client's view distance.</summary>
        EntityPlayer Entity { get; }
    }

    public enum EnumChatType
    {
        Notification
    }

    public class ItemStack
    {
        public string Code { get; }
        public int StackSize { get; set; }

        public ItemStack(string code, int stackSize)
        {
            Code = code;
            StackSize = stackSize;
        }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack { get; set; }
        public bool Empty => Itemstack == null;
        public int StackSize => Itemstack?.StackSize ?? 0;

        /// <summary>Splits quantity off the stack; what is left stays, and taking all empties the slot.</summary>
        public ItemStack TakeOut(int quantity)
        {
            if (quantity >= StackSize)
            {
                var all = Itemstack;
                Itemstack = null;
                return all;
            }
            Itemstack.StackSize -= quantity;
            return new ItemStack(Itemstack.Code, quantity);
        }

        /// <summary>The game resends a dirty slot to its owner's client; this stand-in keeps every
        /// inventory on the server only, so there is no copy to refresh.</summary>
        public void MarkDirty()
        {
        }
    }

    public class PlayerInventoryManager
    {
        public const int MaxStackSize = 64;

        public ItemSlot[] Hotbar { get; } = Enumerable.Range(0, 10).Select(_ => new ItemSlot()).ToArray();

        /// <summary>The hand is always the first hotbar slot here.</summary>
        public ItemSlot ActiveHotbarSlot => Hotbar[0];

        /// <summary>Fills stacks of the same item first, then empty slots. A stack that does not fit
        /// whole moves nothing. slotNotifyEffect only flashes the slot in the game's interface.</summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            var slots = Hotbar.Where(s => !s.Empty && s.Itemstack.Code == itemstack.Code)
                .Concat(Hotbar.Where(s => s.Empty))
                .ToList();
            if (slots.Sum(s => MaxStackSize - s.StackSize) < itemstack.StackSize) return false;

            foreach (var slot in slots.TakeWhile(_ => itemstack.StackSize > 0))
            {
                var moved = Math.Min(MaxStackSize - slot.StackSize, itemstack.StackSize);
                if (slot.Empty) slot.Itemstack = new ItemStack(itemstack.Code, moved);
                else slot.Itemstack.StackSize += moved;
                itemstack.StackSize -= moved;
            }
            return true;
        }
    }

    public class Entity
    {
        public AnimationManager AnimManager { get; } = new AnimationManager();
    }

    public class EntityPlayer : Entity
    {
        public EntityPos Pos { get; }
        public Vec3d LocalEyePos { get; } = new Vec3d(0, 1.7, 0);

        public EntityPlayer(EntityPos pos)
        {
            Pos = pos;
        }
    }

    public class EntityPos
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public float Pitch { get; set; }
        public float Yaw { get; set; }

        /// <summary>A copy, so adding to it leaves the entity where it is.</summary>
        public Vec3d XYZ => new Vec3d(X, Y, Z);
    }

    public enum EnumAnimationBlendMode
    {
        Average,
        AddAverage
    }

    public class AnimationMetaData
    {
        public string Animation { get; set; }
        public string Code { get; set; }
        public float EaseInSpeed { get; set; }
        public float EaseOutSpeed { get; set; }
        public float Weight { get; set; }
        public EnumAnimationBlendMode BlendMode { get; set; }
        public Dictionary<string, float> ElementWeight { get; set; }
        public Dictionary<string, EnumAnimationBlendMode> ElementBlendMode { get; set; }

        /// <summary>Codes are matched in lower case, and an animation without a code runs under its name.</summary>
        public AnimationMetaData Init()
        {
            Code = (Code ?? Animation).ToLowerInvariant();
            return this;
        }
    }

    /// <summary>What one entity shows, by animation code.</summary>
    public class AnimationManager
    {
        public Dictionary<string, AnimationMetaData> Running { get; } = new Dictionary<string, AnimationMetaData>();

        /// <summary>Told the code and whether it started, whenever what runs changes.</summary>
        public event Action<string, bool> Changed;

        public bool StartAnimation(AnimationMetaData animdata)
        {
            var started = !Running.ContainsKey(animdata.Code);
            Running[animdata.Code] = animdata;
            if (started) Changed?.Invoke(animdata.Code, true);
            return started;
        }

        public void StopAnimation(string code)
        {
            if (Running.Remove(code)) Changed?.Invoke(code, false);
        }
    }

    public class EntitySelection
    {
        public Entity Entity { get; set; }
    }

    /// <summary>The stand-in's world is flat and empty, so no block is ever selected.</summary>
    public class BlockSelection
    {
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec3d
    {
        public double X;
        public double Y;
        public double Z;

        public Vec3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec3d Add(double x, double y, double z)
        {
            X += x;
            Y += y;
            Z += z;
            return this;
        }

        /// <summary>The point offset blocks along a look direction: yaw 0 faces +Z, yaw turns
        /// towards +X, and a positive pitch looks up.</summary>
        public Vec3d AheadCopy(double offset, float pitch, float yaw)
        {
            return new Vec3d(
                X + offset * Math.Cos(pitch) * Math.Sin(yaw),
                Y + offset * Math.Sin(pitch),
                Z + offset * Math.Cos(pitch) * Math.Cos(yaw));
        }
    }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
    }
}
