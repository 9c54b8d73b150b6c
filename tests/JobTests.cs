/*
 * Runs the plugin's jobs as command scripts through Host.Run and checks what comes back: log
 * lines, game messages, recorded draws and the settings file under BepInEx/config. A Host keeps
 * its state between Run calls, so later scripts in a test act on whatever the earlier ones left
 * open, locked or measured. Cutting the output at "> show" limits a check to what follows that
 * command. xUnit runs the methods of one class one at a time by default, so these tests never
 * write the shared settings file at the same moment.
 */
using System.IO;
using System.Linq;
using EllaVan.ItemFinder;
using Xunit;

namespace ItemFinder.Tests
{
    /// <summary>One test for each job in JOBS.md, run through the host example as the start command runs it.</summary>
    public class JobTests
    {
        [Fact]
        public void Load_BindsSettingsIntoTheFileAppliesThePatchesAndLogs()
        {
            // Max Results is set before load, and the file must still hold 7 afterwards, so a
            // value set ahead of loading is the one written out.
            var output = new Host().Run("set Search/Max Results = 7\nload");

            Assert.Contains("[Info: Item Finder] Patch state: ZInput.GetButtonDown = EllaVan.ItemFinder [ours present]"
                + " | InventoryGui.Hide = EllaVan.ItemFinder [ours present]", output);
            Assert.Contains("[Info: Item Finder] Item Finder 1.3.2 loaded.", output);
            var cfg = File.ReadAllText("BepInEx/config/EllaVan.ItemFinder.cfg");
            Assert.Contains("## Show a search button next to the inventory grid.\n", cfg);
            Assert.Contains("Max Results = 7\n", cfg);
            Assert.Contains("Measure Hotkey = P\n", cfg);
        }

        [Fact]
        public void InventoryButton_SitsUnderThePanelWhileTheInventoryIsOpen()
        {
            var host = new Host();
            var output = host.Run(Host.Chests + "load\ninventory\nshow");

            // Bkg spans x 600–1320 and y 160–560 in bottom-up screen pixels: centre (960, 540 −
            // 180), size 720×400. The expected button is 140×44 and right-aligned to x 1320, with
            // its top at 154, which is 6 px under the panel's bottom edge.
            Assert.Contains("ui button \"查找\" at (1180, 110)-(1320, 154) on InventoryGui/root/Player/Bkg", output);
            // The layout dump must appear exactly once here and not again when the inventory is
            // reopened on the same host.
            Assert.Equal(1, Host.Count(output, "INVDUMP screen=1920x1080"));
            Assert.DoesNotContain("查找", host.Run("close inventory\nshow"));
            output = host.Run("inventory\nshow");
            Assert.Contains("ui button \"查找\"", output);
            Assert.DoesNotContain("INVDUMP", output);
        }

        [Fact]
        public void Search_ListsMatchesOfNearbyContainersNearestFirst()
        {
            var host = new Host();
            var output = host.Run(Host.Chests + "load\ninventory\nclick 查找\ntype 铁\nshow");

            // A window 845 wide at x 538 and 778 tall at y 151 has its centre at about (960, 540),
            // the middle of the 1920×1080 screen.
            Assert.Contains("window \"物品查找 / Item Search\" at (538, 151, 845x778)", output);
            Assert.Equal(new[] { "铁锭  –  Iron    (10 m)  x5", "铁锭  –  Iron    (22 m)  x3", "铁矿石  –  IronOre    (50 m)  x30" },
                Host.Results(output));
            Assert.Contains("label \"铁矿石  –  IronOre\"", output);
            Assert.Contains("附近没有找到这个物品", host.Run("key Backspace\ntype xyz\nshow"));
            // A chest at (3, 0, 4) lies 5 m from the origin, since √(9 + 16) = 5. Its $item_xyz
            // token has no word in Localization, and Localize leaves unknown tokens as they are,
            // so the row shows the raw token.
            host.Run("chest 3 0 4 Xyz:$item_xyz:1");
            Assert.Equal(new[] { "$item_xyz  –  Xyz    (5 m)  x1" }, Host.Results(host.Run("click 搜索\nshow")));
            Assert.DoesNotContain("window", host.Run("key Escape\nshow"));
        }

        [Fact]
        public void InputGuard_KeepsTheInventoryAndSwallowsUseOnlyWhileSearching()
        {
            var host = new Host();
            var output = host.Run(Host.Chests + "load\ninventory\nclick 查找\nclose inventory\ntype e\nshow");

            Assert.Contains("[Info: Item Finder] Kept the inventory open while searching (blocked InventoryGui.Hide from ", output);
            Assert.Contains("[Info: Item Finder] Swallowed ZInput.GetButtonDown(\"Use\") while searching.", output);
            Assert.Contains("inventory visible True, TextInput.IsVisible() True", output);
            Assert.DoesNotContain("[Game] Inventory closed", output);

            // Once Escape closes the search, TextInput reports hidden again. E then reaches
            // InventoryGui.Update, which hides the inventory when Use is pressed.
            output = host.Run("key Escape\nshow\nkey E");
            Assert.Contains("inventory visible True, TextInput.IsVisible() False", output);
            Assert.Contains("[Game] Inventory closed", output);
        }

        [Fact]
        public void Select_LocksTheClickedContainerAndClosesEverything()
        {
            var host = new Host();
            var output = host.Run(Host.Chests + "load\ninventory\nclick 查找\ntype iron\nclick 铁锭  –  Iron    (22 m)\nshow");

            Assert.Contains("[Game] Inventory closed", output);
            Assert.Contains("[Message Center] 已锁定目标：铁锭", output);
            Assert.Contains("inventory visible False, TextInput.IsVisible() False", output);
            Assert.DoesNotContain("window", output.Substring(output.IndexOf("> show")));
            Assert.False(Plugin.WindowOpen);
            // The result row rounds this chest to 22 m, while the distance label drawn one frame
            // later shows one decimal.
            Assert.Contains("label \"22.4 米\"", host.Run("frames 1\nshow"));
        }

        [Fact]
        public void Guide_MarksTheTargetAndPingsFasterUntilArrival()
        {
            var host = new Host();
            var output = host.Run(Host.Chests + "load\ninventory\nclick 查找\ntype tks\nkey Return\nframes 156 2.6\nshow");

            Assert.Equal(2, Host.Count(output, "[Effect] ping far at (0.0, 0.0, 0.0)"));
            // The pattern accepts a marker anywhere in x 1600–1699 and y 500–599, and only its
            // colour must match exactly.
            Assert.Matches(@"texture 64x64 at \(16\d\d, 5\d\d, \d+x\d+\) colour \(0\.55, 1\.00, 0\.60, 1\.00\)", output);
            Assert.Contains("label \"箱子\"", output);
            Assert.Contains("texture 48x48 at (929, 389, 61x61) colour (0.55, 1.00, 0.60, 0.85) rotation 91.9", output);
            Assert.Contains("label \"50.0 米\"", output);

            // Behind the camera the projection is mirrored, so the arrow must still point right, at the chest.
            output = host.Run("look -40 2 -20\nframes 1\nshow");
            Assert.Contains("rotation 91.5", output);

            output = host.Run("player 24 0 32\nframes 156 2.6");
            // The earlier run gave two far pings over the same 156 frames and 2.6 seconds. Three
            // near pings here show the ping rate rising as the player closes in.
            Assert.Equal(3, Host.Count(output, "[Effect] ping near"));

            output = host.Run("player 29 0 38.5\nframes 1\nshow");
            Assert.Contains("[Message Center] 已到达目标箱子", output);
            // The trailing quote limits the check to a label draw of 箱子, because the arrival
            // message also contains 箱子.
            Assert.DoesNotContain("箱子\"", output);
        }

        [Fact]
        public void Measure_SetsAThenBThenClears()
        {
            var host = new Host();
            var output = host.Run("language Chinese\nplayer 0 0 0\nload\nlook 0 10 20\nkey P\nlook 0 0 5\nkey P\nlook 4 0 0\nkey P\nshow");

            Assert.Contains("[Message Center] 对着地面或建筑按 P", output);
            Assert.Contains("[Message Center] 起点已记录，再按一次设置终点", output);
            Assert.Contains("[Message Center] 起点 → 终点：", output);
            Assert.Contains("label \"起点\"", output);
            Assert.Contains("label \"终点\"", output);
            // The expected text holds a literal backslash and n, which is how the output writes a
            // line break inside a label.
            Assert.Contains("\\n你 → 起点：", output);
            output = host.Run("key P\nshow");
            Assert.Contains("[Message Center] 测量已清除", output);
            Assert.DoesNotContain("起点", output.Substring(output.IndexOf("> show")));
        }

        [Fact]
        public void Language_ShowsTheFilesTextAndTheGamesItemNames()
        {
            var host = new Host();
            // The button and window take the file's English text, but item names stay as the game
            // localizes them. So the query 铁矿 matches 铁矿石 and not 铁锭.
            var output = host.Run(Host.Chests + "language English\nload\ninventory\nclick Find\ntype 铁矿\nshow");

            Assert.Contains("ui button \"Find\"", output);
            Assert.Contains("window \"Item Search\"", output);
            Assert.Equal(new[] { "铁矿石  –  IronOre    (50 m)  x30" }, Host.Results(output));

            new Host().Run("language Chinese\nload");
            Assert.Contains("## 在物品栏旁显示查找按钮。\n", File.ReadAllText("BepInEx/config/EllaVan.ItemFinder.cfg"));
        }
    }
}
