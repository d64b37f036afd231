using System;
using System.Threading.Tasks;

// The start played into the world by a staff hero: the client's own dev admin list (the hero is named Mod1, which
// is on it) lets the hero ask for test data, and the game server carries it out. With materials and items from it
// the hero crafts, upgrades and tempers. The game server answers no work, so a craft keeps its station busy until
// the client gives up waiting on it (15 seconds; 80 for a timed one), and kits in the making keep the item upgrade
// page locked: the forge's kits, smelting and cooking play in a second run, beside the first.
public class WorldStartTests
{
    static readonly string Enter = @"# front door
wait 3
" + StartTests.Terms + StartTests.Register("staff@example.com") + StartTests.Hero(0, "Mod1") + StartTests.World
        + StartTests.Keep + StartTests.TapToMove;

    static readonly string Story = Enter + @"# staff items
" + Chat("/additem Training Sword", "/addgold 500", "/addgems 50") + @"click hud-shortcut-OpenBag
wait 1
show
click Items/Close
wait 1
" + Chat("/addmats 50", "/addelemitem 30000 1 25") + @"# craft
" + StartTests.Menu(0, "Crafting") + @"click profession-General
wait 1
click recipe-4110
click craft-max
click craft-submit
wait 1
click craft-confirm
wait 1
click craft-close
wait 1
# upgrade
tap 1.5 1.5
wait 3
tap 1.5 3.3
wait 2
click eu-item-1000
click Items/Quick/Primary
click eu-action
wait 1
click eu-confirm-accept
wait 1
click eu-close
wait 1
# temper
tap 4.5 1.5
wait 3
tap 4.5 3.3
wait 2
show
click temper-cta
wait 1
click temper-close-btn
wait 5
# extract
tap 0 3
wait 5
click craft-submit
wait 3
# end
wait 3
quit
";

    static readonly string ForgeStory = Enter + Chat("/addmats 50") + @"# kits
tap -4.5 3
wait 5
click station-step-1
wait 2
show
click eu-smith-make-6
click eu-kit-make
wait 1
click eu-work-stop
wait 1
click eu-kit-close
wait 1
# smelt
tap -4.5 3
wait 3
click recipe-9100
click craft-submit
wait 1
click craft-confirm
wait 1
click craft-close
wait 80
# broth
tap -3 3
wait 3
click recipe-9200
click craft-submit
wait 1
click craft-confirm
wait 1
# end
quit
";

    // Test data asked for in the chat.
    static string Chat(params string[] lines) => "click hud-open-chat\nwait 1\n"
        + string.Concat(Array.ConvertAll(lines, line => "type chat-message " + line + "\nclick chat-send\nwait 1\n"))
        + "click chat-close\nwait 1\n";

    // The two runs at once, each on a game port of its own, beside the other start tests' runs.
    static readonly Lazy<Task<string>[]> s_Transcripts = new Lazy<Task<string>[]>(() => new[] { Run(Story, 8500), Run(ForgeStory, 8600) });

    static Task<string> Run(string story, int port) =>
        Task.Run(() => StartTests.Run(story, null, "--game-port", Program.FreeTcpPort(port).ToString()));

    static string Part(string from) => StartTests.Part(s_Transcripts.Value[0].Result, from);

    static string ForgePart(string from) => StartTests.Part(s_Transcripts.Value[1].Result, from);

    [Fact]
    public void A_staff_hero_fills_the_bag_with_test_items_gold_and_gems()
    {
        string part = Part("staff items");
        Assert.Contains("[game server] PlayerGeneral.CmdAddTestData(0, \"Training Sword\")", part);
        Assert.Contains("Label #Items/Detail/Name \"Training Sword\"", part);
        Assert.Contains("Label #Items/Gold \"500\"", part);
        Assert.Contains("Label #status-gems \"50\"", part);
    }

    [Fact]
    public void Test_materials_are_crafted_into_boxes_bars_broth_and_extracts()
    {
        Assert.Contains("[game server] PlayerInventory.CmdCraftRecipe(4110, 5)", Part("craft"));
        Assert.Matches("PlayerInventory.CmdSmelt\\(\"\\w+\", 9100, 1\\)", ForgePart("smelt"));
        Assert.Contains("[game server] PlayerInventory.CmdCookStock(9200, 1, 1, 30)", ForgePart("broth"));
        // Under a loaded run the extract command can reach the server after the story has moved on.
        Assert.Contains("[game server] PlayerGeneral.CmdMakeExtracts(1)", Part("extract") + Part("end"));
    }

    [Fact]
    public void Test_items_are_upgraded_with_shards_and_an_elemental_blade_tempered()
    {
        Assert.Matches("PlayerInventory.CmdShardItemUpgrade\\(\"\\w+\", 1000, 75, 0, 50\\)", Part("upgrade"));
        string temper = Part("temper");
        Assert.Contains("Label #temper-mod-name-3 \"Fire Damage\"", temper);
        Assert.Contains("[game server] PlayerGeneral.CmdTemperItem(1001)", temper);
    }

    [Fact]
    public void The_forges_make_kits_step_opens_the_kits_page_and_makes_the_kit_picked()
    {
        string part = ForgePart("kits");
        Assert.Contains("Label #eu-kit-title \"Forge\"", part);
        Assert.DoesNotContain("#CraftingV3-container", part);
        Assert.Matches("PlayerInventory.CmdSmithKitCraft\\(\"\\w+\", 6, 0\\)", part);
    }
}
