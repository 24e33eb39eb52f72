// Tests of the admin panel after the host's start: its siege buttons stop a running siege and leave the start to be
// finished, and a work area's card steps its kind and names it, and Shift+E sends a following gatherer to it, where a
// pasture takes tames only.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    /// <summary>
    /// Every test in the collection shares the host's single start in this process, so each test
    /// puts back in its finally block what it changed (the panel's tab, the running event, a
    /// setting). Otherwise later tests would find it changed.
    /// </summary>
    [Collection(HostRun.InProcess)]
    public class PanelAndAreaTests
    {
        /// <summary>
        /// The panel is found by name in the loaded assembly each time, and its fields (_area,
        /// _tab, _panel, _commandField) are read as statics with the type as their owner.
        /// </summary>
        private static Type Panel => Type("CysaRa", "CysaRa.Content.AdminPanel");

        /// <summary>
        /// The last message the local player was shown. LINQ's Last throws if no message has been
        /// shown yet.
        /// </summary>
        private static string Said => ((IEnumerable)Field(LocalPlayer, "m_messages")).Cast<string>().Last();

        /// <summary>
        /// Each frame steps by 0.1, so Frames(6) advances 0.6 in all and Frames(100) advances 10.
        /// </summary>
        private static void Frames(int count) => Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", count, 0.1f);

        /// <summary>
        /// Reads only the open work area card, so it needs the card opened first by a plain
        /// interact with the marker.
        /// </summary>
        private static object[] InCard(string type)
        {
            object card = Field(Panel, "_area");
            // The true argument makes inactive children count too.
            return (object[])Invoke(card, "GetComponentsInChildren", Type("UnityEngine", type), true);
        }

        [Fact]
        public void TheSiegeButtonsStopARunningSiegeAndLeaveItsStartInTheCommandLine()
        {
            // The siege counts as running once RandEventSystem's m_randomEvent holds it. The
            // RandomEvent is built bare with only its name, so nothing spawns.
            object events = Field(Game("RandEventSystem"), "s_instance");
            object siege = Activator.CreateInstance(Game("RandomEvent"));
            SetField(siege, "m_name", "army_eikthyr");
            // Opening the commands page changes the tab, so the tab is saved here and put back
            // last in finally.
            object tab = Field(Panel, "_tab");
            try
            {
                Invoke(Panel, "OpenCommandsForPilot");
                Frames(6);
                // The siege is set after the panel has had six frames to build its buttons, so the
                // stop button finds a siege to stop.
                SetField(events, "m_randomEvent", siege);

                Click("Stop the siege");
                Assert.Null(Field(events, "m_randomEvent"));

                Click("Start a siege");
                // The start button only writes the command, trailing space included, and leaves it
                // to be finished; the whole string is compared.
                Assert.Equal("sieges start ", Field(Field(Panel, "_commandField"), "text"));
            }
            finally
            {
                // Clears the event even when an assertion failed midway, so later tests don't run
                // under a siege.
                SetField(events, "m_randomEvent", null);
                Invoke(Panel, "Close");
                SetField(Panel, "_tab", tab);
            }
        }

        /// <summary>
        /// Single throws when no button, or more than one, carries a Text reading exactly the
        /// label. The click goes through onClick as a press would, then six frames let the panel
        /// react.
        /// </summary>
        private static void Click(string label)
        {
            object[] buttons = (object[])Invoke(Field(Panel, "_panel"), "GetComponentsInChildren", Type("UnityEngine", "UnityEngine.UI.Button"), true);
            object button = buttons.Single(one => ((object[])Invoke(Field(one, "gameObject"), "GetComponentsInChildren", Type("UnityEngine", "UnityEngine.UI.Text"), true))
                .Any(text => (string)Field(text, "text") == label));
            Invoke(Field(button, "onClick"), "Invoke");
            Frames(6);
        }

        [Fact]
        public void TheCardStepsAPastureToGatheringAndShiftESendsAFollowingGathererThere()
        {
            // The setting's underlying entry. Its value is kept in was and restored in finally.
            object allowed = Field(Field(Type("CysaRa", "CysaRa.Content.WorkAreas"), "Allowed"), "_entry");
            object was = Field(allowed, "Value");
            object zdos = Field(Game("ZDOMan"), "instance");
            object scene = Field(Game("ZNetScene"), "instance");
            object player = LocalPlayer;
            object made = null, companion = null;
            try
            {
                allowed.GetType().GetProperty("Value").SetValue(allowed, true);
                // A marker placed by the player, and a gatherer of theirs following them.
                made = Invoke(scene, "CreateObject", Invoke(zdos, "CreateNewZDO", Vector(6f, 0f, 6f), Hash("MP_WorkMarker")));
                // SetCreator's second argument is made from whatever type its second parameter
                // has, through that type's parameterless constructor.
                MethodInfo placed = Game("Piece").GetMethod("SetCreator");
                placed.Invoke(Component(made, Game("Piece")), new[] { Invoke(player, "GetPlayerID"), Activator.CreateInstance(placed.GetParameters()[1].ParameterType) });
                object marker = Component(made, Type("CysaRa", "CysaRa.Content.WorkMarker"));
                // The companion's data is written before CreateObject, so it spawns owned by the
                // player, with role 1 and following them.
                object body = Invoke(zdos, "CreateNewZDO", Vector(3f, 0f, 3f), Hash("MP_Companion"));
                Invoke(body, "Set", "MP_OwnerId", (long)Invoke(player, "GetPlayerID"));
                Invoke(body, "Set", "MP_OwnerName", (string)Invoke(player, "GetPlayerName"));
                Invoke(body, "Set", "MP_CompanionRole", 1);
                Invoke(body, "Set", "follow", (string)Invoke(player, "GetPlayerName"));
                companion = Invoke(scene, "CreateObject", body);
                Frames(100);

                // The card's kind button still reads Pasture here, and a pasture takes tames only,
                // so Shift+E (the alt interact) sends nobody.
                Invoke(marker, "Interact", player, false, true);
                Assert.Equal("No tames of yours are following you close by.", Said);

                Invoke(marker, "Interact", player, false, false);
                // Clicking the button that reads Pasture steps the kind to gathering, which the
                // hover text confirms with its 12 m reach.
                object kind = InCard("UnityEngine.UI.Button").Single(button =>
                    ((object[])Invoke(Field(button, "gameObject"), "GetComponentsInChildren", Type("UnityEngine", "UnityEngine.UI.Text"), true))
                    .Any(text => (string)Field(text, "text") == "Pasture"));
                Invoke(Field(kind, "onClick"), "Invoke");
                string hover = (string)Invoke(marker, "GetHoverText");
                Assert.Contains("Gathering area, reaching 12 m", hover);
                Assert.Contains("Send your followers to work here", hover);

                Invoke(marker, "Interact", player, false, true);
                Assert.Equal("Sent 1 of your squads to the work area.", Said);
                object zdo = Invoke(Component(companion, Game("ZNetView")), "GetZDO");
                // (0,0,0) is the default when MP_AreaAt is unset, so a companion that was never
                // sent fails against the marker's (6,0,6).
                Assert.Equal(Vector(6f, 0f, 6f), Invoke(zdo, "GetVec3", "MP_AreaAt", Vector(0f, 0f, 0f)));

                // onEndEdit is invoked as if the name were typed and confirmed. The name is then
                // read back from the hover name and from the card's first Text.
                Invoke(Field(InCard("UnityEngine.UI.InputField").Single(), "onEndEdit"), "Invoke", "Birch wood");
                Assert.Equal("Birch wood", Invoke(marker, "GetHoverName"));
                Assert.Equal("Birch wood", Field(InCard("UnityEngine.UI.Text").First(), "text"));
            }
            finally
            {
                Invoke(Panel, "CloseArea");
                allowed.GetType().GetProperty("Value").SetValue(allowed, was);
                // Nulls are skipped for objects whose creation threw before they were made.
                foreach (object gone in new[] { made, companion }.Where(one => one != null))
                {
                    Invoke(scene, "Destroy", gone);
                }
            }
        }
    }
}
