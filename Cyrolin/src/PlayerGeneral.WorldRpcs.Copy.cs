/*
 * Declares server-to-client messages for mail, map weather, orb events, personal hazards and
 * status, the portal entry prompt and the report reminder; all of them have empty bodies. The one
 * broadcast, RpcVfxMoment, runs on each client observing this player. It maps the byte to a
 * VfxMoment, plays the resolved effect on the player's body when one exists, and then plays the
 * moment's sound.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using Cyrolin.UI;
using Cyrolin.UI.Hud;
using UnityEngine.Events;

public partial class PlayerGeneral : NetworkBehaviour
{
	[TargetRpc]
	public void TargetMailReply(NetworkConnection target, string requestId, string code, string json) { }

	[TargetRpc]
	public void TargetMailUnread(NetworkConnection target, int unread) { }

	[TargetRpc]
	public void TargetMapWeather(NetworkConnection target, string mapId, byte kind, long startUtc, long endUtc) { }

	[ClientRpc]
	public void RpcVfxMoment(byte moment)
	{
		// The client resolves id and row from its own table, so a typo is a typed null rather than wrong art.
		var effect = MomentEffect((VfxMoment)moment, out int row);
		// Local carries isLocalPlayer so the player's own client can be told apart; the sound
		// below plays even when no effect resolved.
		if (effect != null)
			VfxPlayer.Instance.Play(effect, new VfxSpot { Follow = transform, Anchor = VfxAnchor.Body, Local = isLocalPlayer }, origin: effect, row: row);
		PlayMomentSound((VfxMoment)moment);
	}

	[TargetRpc]
	public void TargetOrbEventSnapshot(NetworkConnection target, string json) { }

	[TargetRpc] public void TargetPersonalHazard(NetworkConnection target, PersonalHazardView view) { }

	[TargetRpc] public void TargetPersonalStatus(NetworkConnection target, int ice, int poison, int blood,
		float slow, float healingReduction) { }

	// Dialogue portals confirm only the viewer's current request.
	[TargetRpc]
	public void TargetPortalEntryPrompt(NetworkConnection target, uint portalId, uint promptToken,
		bool isReturn, bool show) { }

	[TargetRpc]
	void TargetReportReminder(NetworkConnection target, bool due) { }
}
