using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

//Contains things to do with the player that need to be synched over the network in some way.

using UnityEngine.Assertions;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Mirror;
using UnityEngine;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Mathematics;
using Debug = UnityEngine.Debug;

public partial class PlayerGeneral : NetworkBehaviour
{
    static readonly MethodInfo MirrorLateUpdate = typeof(ClientScriptManager)
        .GetMethod("ApproveEntityStateUpdate", BindingFlags.Static | BindingFlags.NonPublic);
}
