/*
 * Declares four serializable data-transfer classes with public fields for network messages: a stat
 * sheet, an element sheet, buff timers and a stat-spend result. Each one carries a protocol field,
 * and all but the last also carry a seq.
 */
using System;

// 네트워크 직렬화 전용 형식
[Serializable] public class StatSheetDto { public int protocol; public int seq; public bool full; public PlayerStatKey mainDamage; public StatSheetEntry[] entries; public StatSourceLine[] sources; }
[Serializable] public class ElementSheetDto { public int protocol; public int seq; public float resistCap; public float[] damage; public float[] resistance; public ElementSourceLine[] sources; }
[Serializable] public class BuffTimersDto { public int protocol; public int seq; public long serverUnixMs; public BuffTimerEntry[] entries; }
[Serializable] public class StatSpendResultDto { public int protocol; public bool accepted; public string reasonKey; public int freeLevelPoints; public int freeRebirthPoints; }
