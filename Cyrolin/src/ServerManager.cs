/*
 * Keeps client version values; the build version is read from Application.version on Awake.
 */
using UnityEngine;
using Assets.SimpleLocalization;
using Mirror;
using static ObjectHelper;

public class ServerManager : MonoBehaviour
{

    public string client_build_version;
    public string client_for_game_version = "1.0.0";
    public float localization_version_in_use=1;

    void Awake()
    {
        client_build_version = Application.version;
    }
}
