using System;
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using static IRC_UI;

/// <summary>Live Bug & Suggestion report panel controller.</summary>

public sealed partial class BugReportPanelController : MonoBehaviour
{
    private enum PlacementRefresh
    {
        Cached,
        Check,
        Full,
    }
}
