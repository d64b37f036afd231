/*
 * Server-side senders for combat feedback and a few replies to one client: combat text, melee,
 * projectile and skill animations, area skills, teleporting, trade replies and a login-bundle
 * notice. Each method takes a writer from Mirror's pool, writes its arguments in parameter order,
 * sends them on channel 0 and returns the writer to the pool. The ClientRpc methods reach every
 * observer of this player, the owner included, while the TargetRpc methods reach only the
 * connection passed in. The client reads the fields back in the same order, so a change to the
 * write order, the signature string or the hash has to be made to all three together.
 */
using System;
using System.Linq;
using Mirror;
using Assets.SimpleLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerGeneral : NetworkBehaviour
{
/// <summary>
/// The int seq is written ahead of the three strings, so the reader has to take it first; what,
/// code and json then follow in that order.
/// </summary>
[TargetRpc] public void TargetTradeRead(NetworkConnection target, int seq, string what, string code, string json) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteInt(seq); _writer.WriteString(what); _writer.WriteString(code); _writer.WriteString(json); SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetTradeRead(Mirror.NetworkConnection,System.Int32,System.String,System.String,System.String)", -1369362275, _writer, 0); NetworkWriterPool.Return(_writer); }

/// <summary>
/// Unlike TargetTradeRead there is no int sequence here; the requestId string is the only value
/// that links this result to a request.
/// </summary>
[TargetRpc] public void TargetTradeResult(NetworkConnection target, string requestId, string code, string json) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteString(requestId); _writer.WriteString(code); _writer.WriteString(json); SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetTradeResult(Mirror.NetworkConnection,System.String,System.String,System.String)", 1254881691, _writer, 0); NetworkWriterPool.Return(_writer); }

[ClientRpc]
public void Rpc_show_CBT(GameObject onThisObject,string cbt_text_data, bool critical, string text_ocasion, ElementalDamage[] elementalParts, uint attackerNetId)
{
	NetworkWriterPooled _writer = NetworkWriterPool.Get();
	// The target object is written as a network object reference, not as data, so each client
	// resolves it against its own spawned objects.
	_writer.WriteGameObject(onThisObject);
	_writer.WriteString(cbt_text_data);
	_writer.WriteBool(critical);
	_writer.WriteString(text_ocasion);
	// The ElementalDamage array goes through the generic Write call, which depends on a writer
	// being registered for ElementalDamage[].
	_writer.Write(elementalParts);
	// The attacker is sent as a plain uint net id rather than as a GameObject, so the server does
	// not resolve it before sending.
	_writer.WriteUInt(attackerNetId);
	// The name string and the int together identify this RPC to Mirror, and the final true makes
	// the owning client receive it as well as the other observers.
	SendRPCInternal("System.Void PlayerGeneral::Rpc_show_CBT(UnityEngine.GameObject,System.String,System.Boolean,System.String,ElementalDamage[],System.UInt32)", -1483397494, _writer, 0, true);
	// Returning the writer after the send lets the pool reuse it; it must not be written to again
	// after this line.
	NetworkWriterPool.Return(_writer);
}

/// <summary>
/// outcome is one byte after the projectile id, so the client has to read exactly one byte at that
/// point.
/// </summary>
[ClientRpc] public void Rpc_projectile_animation(GameObject from, GameObject to, int projectil_id, byte outcome) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteGameObject(from); _writer.WriteGameObject(to); _writer.WriteInt(projectil_id); _writer.WriteByte(outcome); SendRPCInternal("System.Void PlayerGeneral::Rpc_projectile_animation(UnityEngine.GameObject,UnityEngine.GameObject,System.Int32,System.Byte)", 1886185666, _writer, 0, true); NetworkWriterPool.Return(_writer); }

[ClientRpc] public void Rpc_melee_animation(GameObject onThisObject, int attack_type, byte outcome) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteGameObject(onThisObject); _writer.WriteInt(attack_type); _writer.WriteByte(outcome); SendRPCInternal("System.Void PlayerGeneral::Rpc_melee_animation(UnityEngine.GameObject,System.Int32,System.Byte)", 762589029, _writer, 0, true); NetworkWriterPool.Return(_writer); }

[ClientRpc] public void Rpc_monster_melee_animation(GameObject attacker, GameObject onThisObject, int attack_type, byte outcome) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteGameObject(attacker); _writer.WriteGameObject(onThisObject); _writer.WriteInt(attack_type); _writer.WriteByte(outcome); SendRPCInternal("System.Void PlayerGeneral::Rpc_monster_melee_animation(UnityEngine.GameObject,UnityEngine.GameObject,System.Int32,System.Byte)", 1376726170, _writer, 0, true); NetworkWriterPool.Return(_writer); }

[ClientRpc] public void Rpc_skill_damage_animation(GameObject from, GameObject to, int skillID, byte outcome) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteGameObject(from); _writer.WriteGameObject(to); _writer.WriteInt(skillID); _writer.WriteByte(outcome); SendRPCInternal("System.Void PlayerGeneral::Rpc_skill_damage_animation(UnityEngine.GameObject,UnityEngine.GameObject,System.Int32,System.Byte)", 447593722, _writer, 0, true); NetworkWriterPool.Return(_writer); }

[ClientRpc] public void Rpc_skills_AOE(int skillID, Vector2 place) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteInt(skillID); _writer.WriteVector2(place); SendRPCInternal("System.Void PlayerGeneral::Rpc_skills_AOE(System.Int32,UnityEngine.Vector2)", -1632515551, _writer, 0, true); NetworkWriterPool.Return(_writer); }

[ClientRpc] public void Rpc_skill_projectile(GameObject from, GameObject to, int projectil_id) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteGameObject(from); _writer.WriteGameObject(to); _writer.WriteInt(projectil_id); SendRPCInternal("System.Void PlayerGeneral::Rpc_skill_projectile(UnityEngine.GameObject,UnityEngine.GameObject,System.Int32)", 547061716, _writer, 0, true); NetworkWriterPool.Return(_writer); }

/// <summary>
/// Only the float time is sent; which player is teleporting follows from the object this RPC is
/// sent on.
/// </summary>
[ClientRpc] public void Rpc_teleporting(float time) { NetworkWriterPooled _writer = NetworkWriterPool.Get(); _writer.WriteFloat(time); SendRPCInternal("System.Void PlayerGeneral::Rpc_teleporting(System.Single)", -535421244, _writer, 0, true); NetworkWriterPool.Return(_writer); }

[TargetRpc]
private void TargetLoginBundleReady(NetworkConnection target, int calls, float seconds)
{
	NetworkWriterPooled _writer = NetworkWriterPool.Get();
	_writer.WriteInt(calls);
	_writer.WriteFloat(seconds);
	// Goes on channel 0 to the given connection only, with the int calls written before the float
	// seconds.
	SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetLoginBundleReady(Mirror.NetworkConnection,System.Int32,System.Single)", 2080281384, _writer, 0);
	NetworkWriterPool.Return(_writer);
}
}
