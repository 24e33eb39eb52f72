/*
 * Holds two test pilot suites. doorlock spawns one wood door five units ahead, gives it the player
 * as creator, and keeps it in a static that every door helper reads. Each phase first resets the
 * door with Shut and Lock, then walks, presses a plate or interacts by hand, and reads the door's
 * ZDO state in a check. Between phases Back returns the player to the start, so the phases must
 * run in order. lodgeclear drives console commands through PilotMore.Cmd. It spawns pieces far
 * from any hall, asks for a clear, then raises the hall and asks again beside it, and checks the
 * command replies.
 */
using System;
using System.Collections;
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
  /// <summary>
  /// Test pilot suites. doorlock walks up to a real wood door with its owner set, with the lock off and with it on, and reads the hint each time, then tries a pressure plate and a hand on it. lodgeclear stands a bench, a torch and a bench an owner made away from any hall, asks Megin's clear, then raises the hall, steps beside it and asks again, so clear has to take down only the left over pieces and leave the player's work and the live hall standing.
  /// </summary>
  internal static class PilotAudit
  {
    /// <summary>
    /// The door the doorlock helpers work on, null before it is spawned and after it is removed.
    /// </summary>
    private static GameObject _door;
    /// <summary>
    /// Seconds the last WalkTo took, read by the check that runs after it.
    /// </summary>
    private static float _walked;

    internal static void Register()
    {
      TestPilot.Suites["doorlock"] = DoorLock;
      TestPilot.Suites["lodgeclear"] = LodgeClear;
    }

    private static IEnumerator Snap(string name, TestPilot.Check c)
    {
      yield return new WaitForEndOfFrame();
      // Sits one level above the output folder, and the file name carries the run's tag so
      // separate runs keep separate images.
      string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots"));
      Directory.CreateDirectory(dir);
      string path = Path.Combine(dir, name + "_" + TestPilot.Instance.Tag + ".png");
      var scn = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
      scn?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
      // The path is recorded even when the capture could not be made.
      c.Put("shot_" + name, path);
      yield return new WaitForSecondsRealtime(1f);
    }

    private static ZDO Zdo()
    {
      ZNetView z = _door != null ? _door.GetComponent<ZNetView>() : null;
      return z != null && z.IsValid() ? z.GetZDO() : null;
    }

    private static int State()
    {
      ZDO z = Zdo();
      // -99 marks a door with no readable ZDO, and a missing state reads as 0, which the checks
      // treat as shut.
      return z == null ? -99 : z.GetInt(ZDOVars.s_state, 0);
    }

    private static void Shut()
    {
      ZNetView z = _door != null ? _door.GetComponent<ZNetView>() : null;
      if (z != null && z.IsValid())
      {
        // Ownership is claimed first so this client is the one that writes the ZDO.
        z.ClaimOwnership();
        z.GetZDO().Set(ZDOVars.s_state, 0, false);
      }
    }

    private static void Lock(bool on)
    {
      ZNetView z = _door != null ? _door.GetComponent<ZNetView>() : null;
      if (z != null && z.IsValid())
      {
        z.ClaimOwnership();
        z.GetZDO().Set("MP_DoorHandOnly", on ? 1 : 0);
      }
    }

    private static IEnumerator WalkTo(Player p, float seconds)
    {
      float waited = 0f;
      PlayerController pc = p.GetComponent<PlayerController>();
      // The player controller is switched off so live input does not override SetControls. The
      // finally block restores its earlier enabled state when the loop ends or the iterator is
      // disposed.
      bool hadController = pc != null && pc.enabled;
      if (pc != null) { pc.enabled = false; }
      try
      {
        // Stops on timeout, when the door is gone, when its state leaves 0, or within 1.2 units of
        // it.
        while (waited < seconds && _door != null && State() == 0)
        {
          Vector3 to = _door.transform.position - p.transform.position;
          // Height is dropped so only horizontal distance counts toward the 1.2 unit stop.
          to.y = 0f;
          if (to.magnitude < 1.2f) { break; }
          PilotDev5.Face(p, _door.transform.position);
          p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
          yield return null;
          // Counts scaled game time, so the limit is in game seconds.
          waited += Time.deltaTime;
        }
        // Zero input stops the walk before the controller is given back.
        p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        _walked = waited;
      }
      finally
      {
        if (pc != null) { pc.enabled = hadController; }
      }
      yield return new WaitForSeconds(0.6f);
    }

    private static IEnumerator Back(Player p, Vector3 start)
    {
      p.transform.position = start;
      yield return new WaitForSeconds(0.8f);
    }

    private static IEnumerator LockedLook(TestPilot.Check c)
    {
      Door d = _door.GetComponent<Door>();
      PilotDev5.Face(PilotKit.Me, _door.transform.position);
      yield return new WaitForSeconds(0.5f);
      string h = d.GetHoverText();
      c.Put("hover", h);
      c.Expect(PieceAccess.HandOnly(d), "HandOnly is false after locking");
      c.Expect(h.Contains(Loc.T("access_door_hand_only")), "the hover does not say it is locked");
      yield return Snap("doorlock_hover", c);
    }

    private static IEnumerator DoorLock(TestPilot t)
    {
      Player p = PilotKit.Me;
      PilotKit.Cfg("3 - Building", "Access modes", true);
      PilotKit.Cfg("3 - Building", "Doors open as you walk up", true);
      PilotKit.Cfg("3 - Building", "Doors close behind you", false);
      yield return new WaitForSeconds(1f);
      Vector3 start = p.transform.position;
      Vector3 ahead = PilotKit.Ahead(5f, 0f);
      _door = PilotKit.Spawn("wood_door", ahead, 1);
      if (_door != null)
      {
        // Turns the door to face back toward the player.
        _door.transform.rotation = Quaternion.LookRotation(-p.transform.forward);
        Piece pc = _door.GetComponent<Piece>();
        // Sets the player as creator, so the door counts as one the player built.
        if (pc != null) { pc.SetCreator(p.GetPlayerID(), global::UserInfo.GetLocalUser().UserId); }
      }
      yield return new WaitForSeconds(1.5f);

      yield return t.Run("doorlock", "a door you built shows the lock hint", c =>
      {
        Door d = _door != null ? _door.GetComponent<Door>() : null;
        string h = d != null ? d.GetHoverText() : "";
        c.Put("hover", h);
        c.Expect(d != null, "no door was placed");
        string full = Loc.T("access_door_lock_hint", "X");
        // Keeps the text after the first ']' and trims it. For example, "[X] Lock" becomes "Lock".
        // With no ']', IndexOf gives -1 and the whole string is kept.
        string hint = full.Substring(full.IndexOf(']') + 1).Trim();
        c.Put("hint", hint);
        c.Expect(h.Contains(hint), "no lock hint on the door");
      });

      // Unlocked, walking up opens it.
      Shut();
      Lock(false);
      yield return new WaitForSeconds(0.5f);
      yield return WalkTo(p, 6f);
      yield return t.Run("doorlock", "an unlocked door opens as you walk up", c =>
      {
        c.Put("state", State());
        c.Put("walked_seconds", PilotKit.F(_walked));
        c.Expect(State() != 0, "the door stayed shut without the lock");
      });
      yield return Back(p, start);

      // Locked, nothing opens it, not the walk, not a pressure plate.
      Shut();
      Lock(true);
      yield return new WaitForSeconds(0.5f);
      yield return t.Run("doorlock", "the lock reads as on", c => LockedLook(c), 120f);

      yield return WalkTo(p, 6f);
      yield return t.Run("doorlock", "a locked door stays shut as you walk up", c =>
      {
        c.Put("state", State());
        c.Put("walked_seconds", PilotKit.F(_walked));
        c.Expect(State() == 0, "the locked door opened by itself");
      });

      yield return t.Run("doorlock", "a pressure plate leaves a locked door shut", c =>
      {
        // Presses as a plate would, on doors within 3 units of this one. The count it returns is
        // logged as moved.
        int moved = DoorAssist.SetDoors(_door.transform.position, 3f, true, null);
        c.Put("moved", moved);
        c.Put("state", State());
        c.Expect(State() == 0, "the plate opened the locked door");
      });

      yield return new WaitForSeconds(0.5f);
      yield return t.Run("doorlock", "opening it by hand still works", c =>
      {
        Door d = _door.GetComponent<Door>();
        // Interacts directly, without walking up, to test the hand path on a locked door.
        bool used = d.Interact(p, false, false);
        c.Put("used", used);
        c.Expect(used, "the locked door would not open by hand");
      });
      yield return new WaitForSeconds(0.8f);
      yield return t.Run("doorlock", "the hand opened it", c =>
      {
        c.Put("state", State());
        c.Expect(State() != 0, "the door did not swing open by hand");
      });
      yield return Back(p, start);

      // Unlocked again, the plate does move it.
      Shut();
      Lock(false);
      yield return new WaitForSeconds(0.5f);
      yield return t.Run("doorlock", "unlocked, a pressure plate opens it again", c =>
      {
        int moved = DoorAssist.SetDoors(_door.transform.position, 3f, true, null);
        c.Put("moved", moved);
        c.Put("state", State());
        c.Expect(moved > 0, "the plate did not move the unlocked door");
      });
      // Removes the door and clears the static so the helpers see no door afterwards.
      PilotKit.Remove(_door);
      _door = null;
    }

    private static IEnumerator BesideHall(Vector3 hall, TestPilot.Check c)
    {
      c.Put("hall", hall.ToString("F0"));
      // A zero position means no hall location was found, so the check fails and stops without
      // teleporting.
      if (!c.Expect(hall != Vector3.zero, "this world has no Ýdalir to stand beside")) { yield break; }
      yield return PilotDev5.TeleportNear(hall, c, 30f);
    }

    private static IEnumerator LodgeClear(TestPilot t)
    {
      Player p = PilotKit.Me;

      // Megin has to be answering before any of this means anything.
      string where = PilotMore.Cmd("mpl_lodge where");
      yield return t.Run("lodgeclear", "the lodge add-on answers", c =>
      {
        c.Put("where", where);
        c.Expect(!string.IsNullOrEmpty(where), "mpl_lodge gave no answer, is Megin installed and The Lodge on");
      });

      // Somewhere away from any existing hall.
      Vector3 start = p.transform.position;
      // An offset of 260 on both axes is about 368 units away on the ground.
      Vector3 far = start + new Vector3(260f, 0f, 260f);
      yield return t.Run("lodgeclear", "go somewhere away from any hall", c => PilotDev5.TeleportNear(far, c, 0f), 90f);

      // A bench and a torch, and a bench an owner made.
      Vector3 here = p.transform.position;
      GameObject bench = PilotKit.Spawn("piece_bench01", here + p.transform.forward * 4f, 1);
      GameObject torch = PilotKit.Spawn("piece_groundtorch_wood", here + p.transform.forward * 5f + p.transform.right * 2f, 1);
      // Only this third bench gets a creator. The bench and torch placed before it are the left
      // over pieces the clear should take.
      GameObject mine = PilotKit.Spawn("piece_bench01", here + p.transform.right * 6f, 1);
      if (mine != null) { mine.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), global::UserInfo.GetLocalUser().UserId); }
      yield return new WaitForSeconds(2f);

      // The preview, then the clear, away from the hall.
      string preview = PilotMore.Cmd("mpl_lodge clear");
      // The first call is the preview and only the confirm form is expected to take pieces down.
      string done = PilotMore.Cmd("mpl_lodge clear confirm");
      yield return new WaitForSeconds(2f);
      yield return t.Run("lodgeclear", "clear takes down left over lodge pieces and keeps player builds", c =>
      {
        c.Put("preview", preview);
        c.Put("done", done);
        // Unity treats a destroyed object as equal to null, so a taken down piece passes this
        // test.
        c.Expect(bench == null, "the left over bench is still there");
        c.Expect(torch == null, "the left over torch is still there");
        c.Expect(mine != null, "a player built bench was taken down");
      });
      // The player's bench is removed after the check so it does not stay in the world.
      PilotKit.Remove(mine);

      // Raise the hall and step beside it, then ask again.
      string raise = PilotMore.Cmd("mpl_lodge raise");
      yield return new WaitForSeconds(5f);
      Vector3 hall = Vector3.zero;
      ZoneSystem.LocationInstance li;
      // Searches for the nearest hall location from where the player stands after the raise.
      if (ZoneSystem.instance != null && ZoneSystem.instance.FindClosestLocation("MPL_Loc_Ydalir", p.transform.position, out li))
      {
        hall = li.m_position;
      }
      yield return t.Run("lodgeclear", "go beside the hall that stands", c => BesideHall(hall, c), 90f);

      string near = PilotMore.Cmd("mpl_lodge clear confirm");
      yield return new WaitForSeconds(2f);
      string after = PilotMore.Cmd("mpl_lodge where");
      yield return t.Run("lodgeclear", "clear never touches the hall that stands", c =>
      {
        c.Put("raise", raise);
        c.Put("near", near);
        c.Put("after", after);
        // A refusal is accepted in either of two replies, "too close" or "asked the server".
        c.Expect(near.Contains("too close") || near.Contains("asked the server"), "clear did not refuse beside the live hall");
        // The hall counts as gone if the where reply contains "no ".
        c.Expect(!after.Contains("no "), "the hall is gone after a clear beside it");
      });
    }
  }
}
