/*
 * Opens and closes the friends panel, creating its controller on first open and reusing it
 * afterwards. If creation returns null, the open does nothing and the next call tries to create it
 * again.
 */
using Mirror;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityEngine.UI;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;
using Object = System.Object;
using Random = System.Random;
using Newtonsoft.Json;
using Button = UnityEngine.UIElements.Button;

public class showfriends : MonoBehaviour
{
	public FriendsPanelController NativePanel { get; private set; }
	public VisualTreeAsset FriendsLayout;
	public ObjectHelper ObjectHelper;

	public void showFriendsSection()
	{
		if (NativePanel == null)
		{
			NativePanel = FriendsPanelController.Create(this);
		}

		if (NativePanel != null)
			NativePanel.Open();
	}

	public void hideFriendsSection()
	{
		if (NativePanel != null)
			NativePanel.Close();
	}
}
