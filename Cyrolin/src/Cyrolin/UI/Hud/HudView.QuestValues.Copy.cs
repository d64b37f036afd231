using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.SimpleLocalization;
using kcp2k;
using Mirror;
using Cyrolin.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        private readonly ValueSnapshot questValues = new ValueSnapshot();
    }
}
