/*
 * Serializable record for a pet: a public InventoryItem reference plus breeder and given name,
 * gender, integer traits and an array of known skills. Each private field has a public property
 * that reads and writes it unchanged. The full constructor assigns through those properties.
 */
using System;

[Serializable]
public class pet_data
{
    public InventoryItem InventoryItem;
    private string breeder, given_name;
    private int gender;
    private int metabolism, obedience, ability, particle_effect, color_hue;
    /// <summary>
    /// Arrays are stored by reference, so later changes the caller makes to the passed array show
    /// through Known_skills.
    /// </summary>
    private int[] known_skills;
    
    /// <summary>
    /// Leaves the strings and the array null and the integers at zero.
    /// </summary>
    public pet_data(){}

    public pet_data(string breeder, string given_name, int gender, int metabolism, int obedience, int[] known_skills, int ability, int particle_effect, int color_hue, InventoryItem InventoryItem)
    {
        Breeder = breeder;
        Given_name = given_name;
        Gender = gender;
        Metabolism = metabolism;
        Obedience = obedience;
        Known_skills = known_skills;
        Ability = ability;
        Particle_effect = particle_effect;
        Color_hue = color_hue;
        this.InventoryItem = InventoryItem;
    }

    public string Breeder { get => breeder; set => breeder = value; }
    public string Given_name { get => given_name; set => given_name = value; }
    public int Gender { get => gender; set => gender = value; }
    public int Metabolism { get => metabolism; set => metabolism = value; }
    public int Obedience { get => obedience; set => obedience = value; }
    public int[] Known_skills { get => known_skills; set => known_skills = value; }
    public int Ability { get => ability; set => ability = value; }
    public int Particle_effect { get => particle_effect; set => particle_effect = value; }
    public int Color_hue { get => color_hue; set => color_hue = value; }
}
