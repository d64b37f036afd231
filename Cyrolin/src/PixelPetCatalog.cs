/*
 * Holds a fixed catalog of animated pets, where each pet has an id, a source name, a frame count
 * and an ordered list of clips that split its frames into start-and-count runs, plus a
 * hand-written preview rectangle per id. Pet has two constructors that give two layouts. The
 * five-argument one keeps a 60 by 64 cell and starts the attack clips at index 13. The cell-size
 * one sets its own cell, marks the pet as enemy layout and starts the attack clips at index 8.
 * Find and PreviewBounds both pass the id through MinionRules.BodyOfSheet first. Find then checks
 * a separate retired pet and the Pets table, and PreviewBounds uses a switch. An id that matches
 * nothing gives null from Find and an all-zero rect from PreviewBounds.
 */
using System;
using UnityEngine;

/// <summary>
/// Static holder, so every member is reached through the type name and the table is built once by
/// the static initializers before first use.
/// </summary>
public static class PixelPetCatalog
{
    /// <summary>
    /// FirstId and LastId equal the lowest and highest ids in Pets, and the retired id 521 also
    /// lies between them, while 517 through 520 appear in neither Pets nor the PreviewBounds
    /// switch. MaxFrames equals the largest Frames value in the table, which belongs to entry 571
    /// with 192 frames; the next largest entries have 176.
    /// </summary>
    public const int FirstId = 500, LastId = 644, MaxFrames = 192;

    /// <summary>
    /// Holds 140 entries in ascending id order with no repeated id: 500 through 516, then 522
    /// through 644. The entries built with a bool flies argument carry 17 clips and use the legacy
    /// layout. The entries built with two cell sizes carry 16 clips and use the enemy layout. Each
    /// entry creates its own Clip array, and in every entry the first eight clips start at 0, 4, 8
    /// and so on up to 28, although the enemy entries may give those clips 8 frames instead of 4.
    /// </summary>
    public static readonly Pet[] Pets = new Pet[]
    {
        new Pet(500, "rep_500", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(501, "rep_501", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(502, "rep_502", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(503, "rep_503", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(504, "rep_504", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(505, "rep_505", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(506, "rep_506", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(507, "rep_507", false, 122, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 15), new Clip(47, 22), new Clip(69, 13), new Clip(82, 8), new Clip(90, 8), new Clip(98, 6), new Clip(104, 6), new Clip(110, 6), new Clip(116, 6) }),
        new Pet(508, "l508_v3", false, 100, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 10), new Clip(70, 10), new Clip(80, 10), new Clip(90, 10) }),
        new Pet(509, "rep_509", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(510, "rep_510", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(511, "rep_511", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(512, "rep_512", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(513, "rep_513", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(514, "rep_514", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(515, "ryn_scorpion", 56, 56, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(516, "rep_516", false, 116, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 10), new Clip(42, 24), new Clip(66, 10), new Clip(76, 8), new Clip(84, 8), new Clip(92, 6), new Clip(98, 6), new Clip(104, 6), new Clip(110, 6) }),
        new Pet(522, "floater", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(523, "chitin", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(524, "coil", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(525, "wing", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(526, "duck", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(527, "raptor", false, 87, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 3), new Clip(35, 6), new Clip(41, 6), new Clip(47, 8), new Clip(55, 8), new Clip(63, 6), new Clip(69, 6), new Clip(75, 6), new Clip(81, 6) }),
        new Pet(528, "wasp", true, 88, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 6), new Clip(70, 6), new Clip(76, 6), new Clip(82, 6) }),
        new Pet(529, "emberwisp", true, 90, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 5), new Clip(37, 6), new Clip(43, 5), new Clip(48, 9), new Clip(57, 9), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6), new Clip(84, 6) }),
        new Pet(530, "voidling", false, 91, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 6), new Clip(42, 6), new Clip(48, 10), new Clip(58, 9), new Clip(67, 6), new Clip(73, 6), new Clip(79, 6), new Clip(85, 6) }),
        new Pet(531, "husk", false, 92, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 5), new Clip(37, 4), new Clip(41, 6), new Clip(47, 11), new Clip(58, 10), new Clip(68, 6), new Clip(74, 6), new Clip(80, 6), new Clip(86, 6) }),
        new Pet(532, "plaguecrow", true, 92, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 5), new Clip(37, 8), new Clip(45, 6), new Clip(51, 8), new Clip(59, 9), new Clip(68, 6), new Clip(74, 6), new Clip(80, 6), new Clip(86, 6) }),
        new Pet(533, "sporeling", false, 92, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 6), new Clip(42, 7), new Clip(49, 9), new Clip(58, 10), new Clip(68, 6), new Clip(74, 6), new Clip(80, 6), new Clip(86, 6) }),
        new Pet(534, "bonehound", false, 95, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 5), new Clip(37, 4), new Clip(41, 9), new Clip(50, 11), new Clip(61, 10), new Clip(71, 6), new Clip(77, 6), new Clip(83, 6), new Clip(89, 6) }),
        new Pet(535, "gelcube", false, 95, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 8), new Clip(44, 8), new Clip(52, 9), new Clip(61, 10), new Clip(71, 6), new Clip(77, 6), new Clip(83, 6), new Clip(89, 6) }),
        new Pet(536, "windserpent", true, 96, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 8), new Clip(46, 8), new Clip(54, 10), new Clip(64, 8), new Clip(72, 6), new Clip(78, 6), new Clip(84, 6), new Clip(90, 6) }),
        new Pet(537, "drake", true, 127, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 17), new Clip(57, 8), new Clip(65, 8), new Clip(103, 6), new Clip(109, 6), new Clip(115, 6), new Clip(121, 6) }),
        new Pet(538, "basilisk", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(539, "gargoyle", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(540, "mimic", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(541, "runegolem", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(542, "skullsprite", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(543, "voltscarab", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(544, "rep_509", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(545, "rep_513", true, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(546, "rep_511", false, 84, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8), new Clip(60, 6), new Clip(66, 6), new Clip(72, 6), new Clip(78, 6) }),
        new Pet(547, "ryn_slime", 40, 40, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(548, "ryn_worm", 64, 64, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(549, "ryn_bee", 64, 64, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(550, "ryn_snake", 64, 64, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(551, "ryn_spider", 56, 56, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(552, "ryn_bat", 64, 64, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(553, "ryn_mush_blue", 64, 64, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(554, "ryn_mush_red", 64, 64, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(555, "ryn_ghost", 64, 64, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(556, "ryn_lost_soul", 64, 64, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(557, "ryn_octopus", 64, 64, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(558, "ryn_water_element", 64, 64, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(559, "ryn_water_wizard_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(560, "ryn_fire_wizard_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(561, "ryn_phasemask", 48, 48, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(562, "ryn_soultalon", 56, 56, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(563, "ryn_hellface", 48, 48, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(564, "ryn_soulmask", 48, 48, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(565, "ryn_treant_mini_b", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(566, "ryn_treant_mini_c2", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(567, "ryn_golem_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(568, "ryn_scorpion", 56, 56, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(569, "ryn_sand_guard_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(570, "ryn_skeleton_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(571, "ryn_skeleton_chief_mini_a", 48, 48, 192, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 12), new Clip(92, 12), new Clip(104, 12), new Clip(116, 12), new Clip(128, 8), new Clip(136, 8), new Clip(144, 8), new Clip(152, 8) }),
        new Pet(572, "ryn_fire_lich_a_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(573, "ryn_fire_skeleton_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(574, "ryn_death_watch", 64, 64, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(575, "ryn_observer", 64, 64, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(576, "ryn_ice_lich_a_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(577, "ryn_ice_skeleton_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(578, "ryn_crabeye", 56, 56, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(579, "ryn_wraith_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(580, "ryn_cursed_crabeye", 56, 56, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(581, "ryn_cursed_wraith_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(582, "ryn_frozen_biter", 56, 56, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(583, "ryn_gnawler", 56, 56, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(584, "ryn_biter", 56, 56, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(585, "ryn_red_gnawler", 56, 56, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(586, "ryn_blue_beast", 56, 56, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(587, "ryn_red_beast", 56, 56, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(588, "ryn_ash_demon", 56, 56, 160, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8) }),
        new Pet(589, "cave_heavy_naga_mini_b", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(590, "cave_toxic_naga_mini_b", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(591, "cave_pincer_spider_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(592, "cave_void_spider_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(593, "cave_mystic_lizard_mini_s1", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(594, "cave_mystic_lizard_mini_s2", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(595, "cave_toxic_lizard_mini_s1", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(596, "cave_toxic_lizard_mini_s2", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(597, "cave_toxic_lizard_mini_s3", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(598, "vol_burning_skull_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(599, "vol_ash_skull_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(600, "vol_sulphur_skull_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(601, "vol_ember_eye_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(602, "vol_ash_eye_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(603, "vol_sulphur_eye_mini", 48, 48, 176, new Clip[] { new Clip(0, 8), new Clip(8, 8), new Clip(16, 8), new Clip(24, 8), new Clip(32, 12), new Clip(44, 12), new Clip(56, 12), new Clip(68, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8), new Clip(112, 8), new Clip(120, 8), new Clip(128, 8), new Clip(136, 8) }),
        new Pet(604, "x2_grave_crow", 64, 64, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(605, "x2_rot_crow", 64, 64, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(606, "x2_wreck_gull", 64, 64, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(607, "x2_fen_screamer", 64, 64, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(608, "x2_gibbet_lantern", 64, 64, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(609, "x2_hanged_gibbet", 64, 64, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(610, "x2_witch_lantern", 64, 64, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(611, "x2_wreck_lantern", 64, 64, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(612, "x2_bog_ooze", 72, 72, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(613, "x2_bile_ooze", 72, 72, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(614, "x2_silt_ooze", 72, 72, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(615, "x2_rot_ooze", 72, 72, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(616, "x2_tar_ooze", 72, 72, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(617, "x2_worm_cleaver", 64, 52, 144, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(64, 4), new Clip(68, 4), new Clip(72, 4), new Clip(76, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8) }),
        new Pet(618, "x2_worm_tendrils", 64, 52, 144, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(64, 4), new Clip(68, 4), new Clip(72, 4), new Clip(76, 4), new Clip(16, 12), new Clip(28, 12), new Clip(40, 12), new Clip(52, 12), new Clip(80, 8), new Clip(88, 8), new Clip(96, 8), new Clip(104, 8) }),
        new Pet(619, "x2_oozeling", 40, 40, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(620, "x2_oozeling_green", 40, 40, 120, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 6), new Clip(38, 6), new Clip(44, 6), new Clip(50, 6), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8) }),
        new Pet(621, "vol_magma_drake", 72, 72, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(622, "vol_ash_drake", 72, 72, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(623, "vol_obsidian_drake", 72, 72, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(624, "vol_magma_serpent", 72, 72, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(625, "vol_ash_serpent", 72, 72, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(626, "vol_obsidian_serpent", 72, 72, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(627, "vol_obsidian_shardling", 80, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(628, "vol_smoke_shardling", 80, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(629, "vol_violet_shardling", 80, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(630, "aby_boneblade", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(631, "aby_boneblade__abyssal", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(632, "aby_boneblade__ancient", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(633, "aby_boneblade_protector", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(634, "aby_boneblade_protector__rotten", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(635, "aby_boneblade_protector__abyssal", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(636, "aby_cryptic_seer", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(637, "aby_cryptic_seer__blood_seer", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(638, "aby_cryptic_seer__void_seer", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(639, "aby_seer_protector", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(640, "aby_seer_protector__plague_seer", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(641, "aby_seer_protector__blood_seer", 96, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(642, "aby_phantom_daggers", 72, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(643, "aby_phantom_daggers__pale", 72, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
        new Pet(644, "aby_phantom_daggers__bile", 72, 80, 128, new Clip[] { new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 8), new Clip(40, 8), new Clip(48, 8), new Clip(56, 8), new Clip(64, 8), new Clip(72, 8), new Clip(80, 8), new Clip(88, 8) }),
    };

    /// <summary>
    /// Names one run of frames in a pet's sheet as a value type, covering frames Start through
    /// Start + Count - 1. For example, Clip(44, 8) covers frames 44 to 51. Clips in a pet need not
    /// be contiguous or ascending: entry 617 runs 0 to 12, jumps to 64 to 76, then goes back to 16.
    /// </summary>
    public readonly struct Clip
    {
        /// <summary>
        /// Neither value is checked, so a negative start or a run past the pet's Frames is stored
        /// as given.
        /// </summary>
        public readonly int Start, Count;
        /// <summary>
        /// Plain assignment; the struct is readonly, so a Clip cannot change after construction.
        /// </summary>
        public Clip(int start, int count) { Start = start; Count = count; }
    }

    /// <summary>
    /// A reference type, so Find hands back the same shared instance stored in Pets or
    /// RetiredBoneChimera on every call rather than a fresh object.
    /// </summary>
    public sealed class Pet
    {
        /// <summary>
        /// Id is the key that Find searches on. Frames is the pet's total frame count. In the
        /// legacy entries the last clip ends exactly at Frames: entry 500's Clip(78, 6) ends at 84,
        /// and 84 is its Frames. In the enemy entries the clips can stop short of Frames: entry
        /// 515's last clip ends at 136 + 8 = 144, against a Frames of 176.
        /// </summary>
        public readonly int Id, Frames;
        /// <summary>
        /// Not unique across the table: 544 reuses "rep_509", 545 reuses "rep_513", 546 reuses
        /// "rep_511", and 515 and 568 both use "ryn_scorpion".
        /// </summary>
        public readonly string Source;
        /// <summary>
        /// Set only by the five-argument constructor. The cell-size constructor passes false, so
        /// every enemy-layout pet reads false here.
        /// </summary>
        public readonly bool Flies;
        /// <summary>
        /// Order matters because AttackClipStart and the two HasAttack checks read this array by
        /// position and length, not by clip content.
        /// </summary>
        public readonly Clip[] Clips;
        /// <summary>
        /// Starts at 60 through the initializer. The five-argument constructor keeps that value,
        /// and the cell-size constructor overwrites it in its body, which readonly allows inside a
        /// constructor.
        /// </summary>
        public readonly int CellWidth = 60;
        /// <summary>
        /// Starts at 64 through the initializer and follows the same rule as CellWidth.
        /// </summary>
        public readonly int CellHeight = 64;
        /// <summary>
        /// A get-only auto-property that stays false unless the cell-size constructor sets it. It
        /// is the only input that switches AttackClipStart between 13 and 8.
        /// </summary>
        public bool EnemyLayout { get; }

        /// <summary>
        /// Stores the given values and leaves the cell at 60 by 64 with EnemyLayout false. The
        /// first 17 table entries, entries 522 to 546 and RetiredBoneChimera are built this way.
        /// </summary>
        public Pet(int id, string source, bool flies, int frames, Clip[] clips)
        { Id = id; Source = source; Flies = flies; Frames = frames; Clips = clips; }

        /// <summary>
        /// Chains to the five-argument constructor with flies fixed at false. The initializers and
        /// that constructor's body run first, then this body replaces the cell size and sets
        /// EnemyLayout. For example, entry 617 ends with a 64 by 52 cell, and entry 630 with a 96
        /// by 80 cell.
        /// </summary>
        public Pet(int id, string source, int cellWidth, int cellHeight, int frames, Clip[] clips)
            : this(id, source, false, frames, clips)
        { CellWidth = cellWidth; CellHeight = cellHeight; EnemyLayout = true; }

        /// <summary>
        /// Index in Clips of the first attack clip. For a legacy pet it is 13, so entry 500's
        /// attack clips are indexes 13 to 16: (60,6), (66,6), (72,6) and (78,6), which are its last
        /// four. For an enemy pet it is 8, so entry 515's first set is (80,8) through (104,8).
        /// </summary>
        public int AttackClipStart => EnemyLayout ? 8 : 13;
        /// <summary>
        /// Requires four clips from AttackClipStart onward. A legacy pet has 17 clips and 17 &gt;=
        /// 13 + 4, so this is true. RetiredBoneChimera has 13 clips and 13 &lt; 17, so it is false.
        /// An enemy pet has 16 clips and 16 &gt;= 8 + 4, so it is true.
        /// </summary>
        public bool HasAttack => Clips.Length >= AttackClipStart + 4;
        /// <summary>
        /// Requires eight clips from AttackClipStart. An enemy pet has 16 clips and 16 &gt;= 16, so
        /// this is true and its clips 12 to 15 form the second set. A legacy pet has 17 clips and
        /// 17 &lt; 21, so it is false. In the shown table, only enemy-layout pets pass.
        /// </summary>
        public bool HasAttack2 => Clips.Length >= AttackClipStart + 8;
    }

    /// <summary>
    /// Kept out of Pets, so code that iterates the table never sees it; only Find returns it, and
    /// only when the mapped id is 521. Its 13 clips cover frames 0 to 59, matching Frames 60. With
    /// the legacy AttackClipStart of 13 it has no attack clips, so both HasAttack and HasAttack2
    /// are false.
    /// </summary>
    private static readonly Pet RetiredBoneChimera = new Pet(521, "creature3", false, 60, new Clip[]
    {
        new Clip(0, 4), new Clip(4, 4), new Clip(8, 4), new Clip(12, 4), new Clip(16, 4), new Clip(20, 4), new Clip(24, 4), new Clip(28, 4), new Clip(32, 4), new Clip(36, 4), new Clip(40, 4), new Clip(44, 8), new Clip(52, 8)
    });

    /// <summary>Resolves stored catalog ids to their canonical catalog pet, including the retired bone chimera.</summary>
    public static Pet Find(int id)
    {
        // The mapping runs before both the 521 check and the table search, so the returned pet is
        // chosen by the mapped id, not by the id the caller passed.
        id = MinionRules.BodyOfSheet(id);
        // 521 is tested first because it is not in Pets. Otherwise Array.Find scans the 140
        // entries in order and returns the first one whose Id matches, or null when none does; for
        // example, a mapped id of 517 finds no entry and gives null.
        return id == 521 ? RetiredBoneChimera : Array.Find(Pets, p => p.Id == id);
    }

    /// <summary>
    /// Returns a hard-coded UnityEngine.Rect in (x, y, width, height) form for the mapped id. The
    /// switch is kept separately from Pets, so a pet added to the table without a matching case
    /// here gets the all-zero default. Each id in Pets, plus 521, currently has a case.
    /// </summary>
    public static Rect PreviewBounds(int id)
    {
        // Uses the same mapping as Find, so both methods resolve a given stored id to the same
        // catalog id.
        switch (MinionRules.BodyOfSheet(id))
        {
            // Right edge 20 + 21 = 41 and bottom edge 1 + 25 = 26, both inside pet 500's default
            // 60 by 64 cell.
            case 500: return new Rect(20,1,21,25);
            case 501: return new Rect(17,2,26,28);
            case 502: return new Rect(15,1,30,40);
            case 503: return new Rect(14,1,32,35);
            // Right edge 2 + 56 = 58, just inside the 60-wide default cell; bottom edge 2 + 35 =
            // 37.
            case 504: return new Rect(2,2,56,35);
            case 505: return new Rect(8,1,43,39);
            case 506: return new Rect(12,4,36,36);
            case 507: return new Rect(11,2,38,36);
            // Same rect as case 500, even though pet 508 has its own source and 100 frames instead
            // of 84.
            case 508: return new Rect(20,1,21,25);
            // Repeated exactly by case 544, whose table entry reuses the "rep_509" source.
            case 509: return new Rect(13,1,34,37);
            case 510: return new Rect(16,1,28,29);
            case 511: return new Rect(7,1,46,35);
            case 512: return new Rect(15,3,30,35);
            // Repeated exactly by case 545, whose table entry reuses the "rep_513" source.
            case 513: return new Rect(14,3,33,41);
            case 514: return new Rect(15,1,30,34);
            // Pet 515 uses a 56 by 56 cell; right edge 14 + 29 = 43 and bottom edge 13 + 27 = 40.
            // Case 568 returns the same rect and shares the "ryn_scorpion" source.
            case 515: return new Rect(14,13,29,27);
            // Right edge 12 + 36 = 48 and bottom edge 3 + 20 = 23 in the default cell.
            case 516: return new Rect(12,3,36,20);
            // Serves the retired pet, which is not in Pets but is still reachable through Find.
            // Right edge 14 + 31 = 45 and bottom edge 1 + 31 = 32 fit its default 60 by 64 cell.
            case 521: return new Rect(14,1,31,31);
            case 522: return new Rect(16,1,27,30);
            case 523: return new Rect(14,1,32,32);
            case 524: return new Rect(14,1,32,26);
            case 525: return new Rect(14,1,32,32);
            case 526: return new Rect(18,1,24,19);
            // Right edge 11 + 38 = 49 and bottom edge 1 + 32 = 33.
            case 527: return new Rect(11,1,38,32);
            case 528: return new Rect(15,4,31,32);
            case 529: return new Rect(17,3,26,33);
            case 530: return new Rect(17,1,25,33);
            case 531: return new Rect(17,1,26,28);
            case 532: return new Rect(13,1,33,39);
            case 533: return new Rect(20,1,20,31);
            case 534: return new Rect(13,2,34,37);
            case 535: return new Rect(17,1,26,26);
            case 536: return new Rect(12,1,36,33);
            // Right edge 13 + 35 = 48 and bottom edge 4 + 34 = 38 in pet 537's default cell.
            case 537: return new Rect(13,4,35,34);
            case 538: return new Rect(12,1,36,32);
            // A height of 47 is the largest among cases 500 through 546; the bottom edge is 4 + 47
            // = 51, still under the 64-high default cell.
            case 539: return new Rect(13,4,35,47);
            case 540: return new Rect(20,1,20,21);
            case 541: return new Rect(18,1,23,20);
            case 542: return new Rect(17,3,26,30);
            case 543: return new Rect(18,1,24,20);
            // Same rect as case 509.
            case 544: return new Rect(13,1,34,37);
            // Same rect as case 513.
            case 545: return new Rect(14,3,33,41);
            // Same rect as case 511, whose source entry 546 also reuses.
            case 546: return new Rect(7,1,46,35);
            // First enemy-layout case. Pet 547's cell is 40 by 40, and the rect reaches 11 + 18 =
            // 29 across and 7 + 20 = 27 down.
            case 547: return new Rect(11,7,18,20);
            case 548: return new Rect(21,8,22,22);
            // Right edge 16 + 33 = 49 and bottom edge 9 + 37 = 46 in a 64 by 64 cell.
            case 549: return new Rect(16,9,33,37);
            case 550: return new Rect(20,8,24,25);
            case 551: return new Rect(11,11,34,24);
            case 552: return new Rect(16,8,32,35);
            case 553: return new Rect(21,11,22,23);
            case 554: return new Rect(18,11,28,29);
            case 555: return new Rect(16,3,32,38);
            case 556: return new Rect(15,7,34,36);
            case 557: return new Rect(15,10,34,26);
            case 558: return new Rect(14,4,36,37);
            // Cases 559 and 560 return the same rect, and both pets have a 48 by 48 cell and 176
            // frames.
            case 559: return new Rect(14,7,20,25);
            case 560: return new Rect(14,7,20,25);
            case 561: return new Rect(9,8,30,27);
            case 562: return new Rect(11,8,34,27);
            case 563: return new Rect(9,8,30,26);
            case 564: return new Rect(6,8,36,24);
            case 565: return new Rect(11,8,26,31);
            // Cases 565 and 566 share this rect, with edges at 37 and 39 inside a 48 by 48 cell.
            case 566: return new Rect(11,8,26,31);
            case 567: return new Rect(12,7,24,25);
            case 568: return new Rect(14,13,29,27);
            case 569: return new Rect(9,8,29,27);
            case 570: return new Rect(13,7,22,22);
            // The 192-frame pet. Its rect reaches 15 + 18 = 33 across and 7 + 24 = 31 down in a 48
            // by 48 cell.
            case 571: return new Rect(15,7,18,24);
            case 572: return new Rect(12,7,25,26);
            case 573: return new Rect(11,7,26,22);
            // Right edge 14 + 36 = 50 and bottom edge 4 + 41 = 45 in a 64 by 64 cell.
            case 574: return new Rect(14,4,36,41);
            case 575: return new Rect(20,7,24,31);
            case 576: return new Rect(12,7,25,26);
            case 577: return new Rect(14,7,20,25);
            // Right edge 10 + 36 = 46 and bottom edge 13 + 26 = 39 in a 56 by 56 cell.
            case 578: return new Rect(10,13,36,26);
            case 579: return new Rect(7,7,34,36);
            case 580: return new Rect(12,13,32,23);
            case 581: return new Rect(13,7,22,32);
            case 582: return new Rect(14,13,28,27);
            case 583: return new Rect(11,13,33,27);
            case 584: return new Rect(9,10,38,27);
            case 585: return new Rect(11,13,33,27);
            case 586: return new Rect(11,13,34,26);
            case 587: return new Rect(11,13,34,26);
            // Right edge 12 + 32 = 44 and bottom edge 12 + 39 = 51 in a 56 by 56 cell.
            case 588: return new Rect(12,12,32,39);
            case 589: return new Rect(8,7,32,25);
            case 590: return new Rect(8,6,32,27);
            case 591: return new Rect(9,6,30,21);
            case 592: return new Rect(9,6,30,21);
            // Case 595 returns this same rect; case 597 differs only by a height of 18.
            case 593: return new Rect(7,7,34,17);
            case 594: return new Rect(8,7,32,25);
            case 595: return new Rect(7,7,34,17);
            case 596: return new Rect(8,7,32,25);
            case 597: return new Rect(7,7,34,18);
            // Cases 598 through 603 all share this rect, with edges at 11 + 26 = 37 and 7 + 27 =
            // 34 in their 48 by 48 cells.
            case 598: return new Rect(11,7,26,27);
            case 599: return new Rect(11,7,26,27);
            case 600: return new Rect(11,7,26,27);
            case 601: return new Rect(11,7,26,27);
            case 602: return new Rect(11,7,26,27);
            case 603: return new Rect(11,7,26,27);
            // Right edge 11 + 42 = 53 and bottom edge 11 + 35 = 46 in a 64 by 64 cell. Case 605 is
            // one pixel row taller per its height of 37, and case 606 starts at x 10 with width
            // 44.
            case 604: return new Rect(11,11,42,35);
            case 605: return new Rect(11,11,42,37);
            case 606: return new Rect(10,11,44,35);
            case 607: return new Rect(11,11,42,35);
            // Cases 608 through 611 share this rect; its bottom edge is 15 + 43 = 58 inside a
            // 64-high cell.
            case 608: return new Rect(15,15,34,43);
            case 609: return new Rect(15,15,34,43);
            case 610: return new Rect(15,15,34,43);
            case 611: return new Rect(15,15,34,43);
            // Pet 612 has a 72 by 72 cell, and the rect's edges fall at 16 + 40 = 56 and 15 + 41 =
            // 56.
            case 612: return new Rect(16,15,40,41);
            case 613: return new Rect(16,15,40,40);
            // Bottom edge 15 + 48 = 63 inside the 72-high cell; its height of 48 is the largest
            // among cases 547 through 629.
            case 614: return new Rect(16,15,40,48);
            case 615: return new Rect(14,15,44,39);
            case 616: return new Rect(14,15,44,39);
            // Pet 617's cell is 64 wide and 52 high. The rect reaches 11 + 42 = 53 across and 7 +
            // 28 = 35 down, so it fits both dimensions.
            case 617: return new Rect(11,7,42,28);
            // Same 64 by 52 cell as 617, with edges at 15 + 34 = 49 and 7 + 28 = 35.
            case 618: return new Rect(15,7,34,28);
            // Case 620 repeats this rect; both pets use a 40 by 40 cell, and the edges fall at 30
            // and 28.
            case 619: return new Rect(10,7,20,21);
            case 620: return new Rect(10,7,20,21);
            // Cases 621 through 623 share this rect, reaching 17 + 38 = 55 and 14 + 43 = 57 in 72
            // by 72 cells.
            case 621: return new Rect(17,14,38,43);
            case 622: return new Rect(17,14,38,43);
            case 623: return new Rect(17,14,38,43);
            // Cases 624 through 626 share this rect, reaching 16 + 40 = 56 and 11 + 36 = 47.
            case 624: return new Rect(16,11,40,36);
            case 625: return new Rect(16,11,40,36);
            case 626: return new Rect(16,11,40,36);
            // Cases 627 through 629 share this rect in their 80 by 80 cells, reaching 24 + 32 = 56
            // and 10 + 44 = 54.
            case 627: return new Rect(24,10,32,44);
            case 628: return new Rect(24,10,32,44);
            case 629: return new Rect(24,10,32,44);
            // Pet 630's cell is 96 by 80. The rect reaches 27 + 44 = 71 across and 2 + 35 = 37
            // down, and cases 633 and 634 repeat it.
            case 630: return new Rect(27,2,44,35);
            // Case 635 repeats this rect, whose right edge is 24 + 50 = 74.
            case 631: return new Rect(24,2,50,35);
            // Right edge 23 + 51 = 74, the same as case 631 but one pixel wider on the left.
            case 632: return new Rect(23,2,51,35);
            case 633: return new Rect(27,2,44,35);
            case 634: return new Rect(27,2,44,35);
            case 635: return new Rect(24,2,50,35);
            // Case 639 repeats this rect, which reaches 29 + 40 = 69 across and 2 + 50 = 52 down.
            case 636: return new Rect(29,2,40,50);
            case 637: return new Rect(29,2,40,47);
            // A height of 56 is the largest in the switch; the bottom edge 2 + 56 = 58 stays
            // inside the 80-high cell.
            case 638: return new Rect(30,2,38,56);
            case 639: return new Rect(29,2,40,50);
            // Right edge 25 + 49 = 74 and bottom edge 2 + 46 = 48 in a 96 by 80 cell.
            case 640: return new Rect(25,2,49,46);
            case 641: return new Rect(29,2,40,47);
            // Pet 642's cell is 72 wide and 80 high. The rect reaches 14 + 44 = 58 across and 2 +
            // 32 = 34 down.
            case 642: return new Rect(14,2,44,32);
            // A width of 60 is the largest in the switch; the right edge 6 + 60 = 66 stays inside
            // the 72-wide cell.
            case 643: return new Rect(6, 2, 60, 32);
            // Right edge 8 + 56 = 64 inside the 72-wide cell, with the same height as cases 642
            // and 643.
            case 644: return new Rect(8, 2, 56, 32);
            // Any mapped id without a case, such as 517, gets default(Rect), whose position, width
            // and height are all zero.
            default:  return default;
        }
    }
}
