/*
 * Static fields shared program-wide hold the Umas tab's active flag, its root and button, the page
 * it was last built for, and a cached button template.
 */
using UnityEngine;

namespace UmamusumeSemiBots
{
    internal static class UmasTabState
    {
        internal static bool IsUmasTabActive;
        internal static GameObject UmasSectionRoot;
        internal static GameObject UmasTabButton;
        internal static MenuPageCosmetics LastBuiltFor;
        internal static GameObject CachedCosmeticButtonTemplate;
    }
}
