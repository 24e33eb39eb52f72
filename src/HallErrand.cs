using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// One companion's errand from a hall-board. The point is where the companion is
// heading: the material's container first, then the workstation, the tree, or
// the listing it came for.
internal sealed class HallErrand
{
    internal HallBoardPost Board;
    internal int JobId;
    internal HallKind Kind;
    internal HallAct Act;
    internal string Item = "";
    internal string Shared = "";
    internal Container From;
    internal int Count;
    internal Component Target;
    internal Container StoreTo;
    internal HallPhase Phase;
    /// <summary>
    /// Starts at float.MaxValue so the first measured distance always counts as a new closest.
    /// </summary>
    internal float Closest = float.MaxValue;
    internal float Started;
    internal float ProgressAt;
    internal string Need;
    internal int Credit;
    /// <summary>
    /// Readonly, so the list is emptied and reused, never replaced.
    /// </summary>
    internal readonly List<string> Made = new List<string>();

    /// <summary>
    /// Fetch and Return both lead to the source container; Store leads to StoreTo; with no target
    /// the board itself, or the world origin if the board is gone too.
    /// </summary>
    internal Vector3 Point
    {
        get
        {
            // Dropping off goes to the place that holds it, even while Target is
            // still the fire or the bench the fuel is for.
            if ((Phase == HallPhase.Fetch || Phase == HallPhase.Return) && From != null) return From.transform.position;
            if (Phase == HallPhase.Store && StoreTo != null) return StoreTo.transform.position;
            if (Target == null) return Board != null ? Board.transform.position : Vector3.zero;
            // Collecting from a smelter walks to its output point, where finished goods come out,
            // not to the smelter's centre.
            if (Act == HallAct.Collect && Target is Smelter plant && plant.m_outputPoint != null) return plant.m_outputPoint.position;
            return Target.transform.position;
        }
    }

    // How close counts as there: repairs work from further off, tidying needs
    // to be close, and everything else sits in between.
    internal float Reach
    {
        get
        {
            // Only the Deliver phase varies by act; walking to containers and every other phase
            // uses 2.2.
            if (Phase == HallPhase.Deliver)
            {
                if (Act == HallAct.Repair) return 3.5f;
                if (Act == HallAct.Tidy) return 1.6f;
                if (Act == HallAct.Haul || Act == HallAct.Feed) return 2.2f;
                return 2.4f;
            }
            return 2.2f;
        }
    }
}
