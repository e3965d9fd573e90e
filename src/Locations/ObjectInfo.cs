/*
 * Per-prefab facts the scanner reads to skip characters and item drops, choose a state hash by
 * Class, and scale health.
 */
using UnityEngine;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;

namespace ValheimLocationRestorer.Locations
{
    internal sealed class ObjectInfo
    {
        public bool Known;
        public bool IsItemDrop;
        public bool IsCharacter;
        public bool IsGuarded;
        public bool IsBanner;
        public bool IsTombstone;
        public float MaxHealth;
        public ElementClass Class = ElementClass.Other;
    }
}
