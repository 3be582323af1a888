// Stand-in for the optional Survival View add-on's bridge, which the plug-in finds by reflection: the two
// authority fields that another add-on fills with its delegate.
using System;

namespace SurvivalView
{
    public static class SurvivalViewBridge
    {
        public static Func<bool> ExternalFovAuthority;
        public static Func<bool> ExternalMovementAuthority;
    }
}
