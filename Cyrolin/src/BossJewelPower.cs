/// <summary>
/// Power of a boss ring or amulet. Value n is item modifier 56 + n; None is no power. Travels as an int.
/// </summary>
public enum BossJewelPower
{
    None,
    Dohat,
    Zhixhe,
    Utuxl,
    Dalgak,
    Tolgith,
    Abelot,
    Alainon,
    Volcano,
    Cemetery,
    Abyss,
}
