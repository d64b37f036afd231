using UnityEngine;
using System.Collections.Generic;

[System.Serializable]

//Stores Info about a single mob
public class Mobs 
{
    public int MobID;
    public string MobName;


    //Constructor Info
    public Mobs(int ID, string name)
    {
        MobID = ID;
        MobName = name;
    }

    public Mobs()
    {
        // -1 marks an unset mob. The listed IDs start at 1.
        MobID = -1;
    }
}


public class MobsDB : MonoBehaviour
{

    // this script will be run whenever the game begins, start, and it will add stuff to a masterlist of all the mobs in the game
    void Start()
    {
		// The list is filled in Start, so FetchMobByID returns null for every ID when called
		// before Start.
		MobList.Add(new Mobs(1, "Slime"));
		MobList.Add(new Mobs(2, "Worm"));
		MobList.Add(new Mobs(3, "Bee"));
		MobList.Add(new Mobs(4, "Snake"));
		MobList.Add(new Mobs(5, "Spider"));
		MobList.Add(new Mobs(6, "Bat"));
		MobList.Add(new Mobs(7, "Blue Mush"));
		MobList.Add(new Mobs(8, "Red Mush"));
		MobList.Add(new Mobs(9, "Zombie"));
		MobList.Add(new Mobs(10, "Ghost"));
		MobList.Add(new Mobs(11, "Lost Soul"));
		MobList.Add(new Mobs(12, "Octopus"));
		MobList.Add(new Mobs(13, "Water Element"));
		MobList.Add(new Mobs(14, "Water Wizard"));
		MobList.Add(new Mobs(15, "Fire Wizard"));
		MobList.Add(new Mobs(16, "Hellface"));
		MobList.Add(new Mobs(17, "Soulmask"));
		MobList.Add(new Mobs(18, "Phasemask"));
		MobList.Add(new Mobs(19, "Soultalon"));
		MobList.Add(new Mobs(20, "Treant"));
		MobList.Add(new Mobs(21, "Golem"));
		MobList.Add(new Mobs(22, "Scorpion"));
		MobList.Add(new Mobs(23, "Sand Guard"));
		MobList.Add(new Mobs(24, "Skeleton"));
		MobList.Add(new Mobs(25, "Skeleton Chief"));
		MobList.Add(new Mobs(26, "Fire Lich"));
		MobList.Add(new Mobs(27, "Fire Skeleton"));
		MobList.Add(new Mobs(28, "Death Watch"));
		MobList.Add(new Mobs(29, "Observer"));
		MobList.Add(new Mobs(30, "Ice Lich"));
		MobList.Add(new Mobs(31, "Ice Skeleton"));

	}

    //Method, pass in ID, returns string with mob's name
    public string FetchMobByID(int ID)
    {
        for (int i = 0; i < MobList.Count; i++)
        {
            if (MobList[i].MobID == ID)
            {
                return MobList[i].MobName;
            }
        }

        return null;
    }

    // MasterList that contains all Mobs in the game
    public List<Mobs> MobList = new List<Mobs>();

}
