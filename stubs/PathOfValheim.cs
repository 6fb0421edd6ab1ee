/*
 * Stand-in for the Path-of-Valheim plugin (id treextr.pathofvalheiman), which cannot be had here:
 * the plugin class and, in the same assembly, the encounters that MeldaZo looks up by name. A
 * hall run or hall map run covers the ground within its radius while its object lives; the
 * mirror room is active while one exists.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

[BepInPlugin("treextr.pathofvalheiman", "Path of Valheim", "1.0.0")]
public class PathOfValheim : BaseUnityPlugin { }

namespace PassiveTree.Encounters
{
    public abstract class Encounter<T> : MonoBehaviour where T : Encounter<T>
    {
        private static readonly List<T> s_live = new();
        public float m_radius = 20f;

        public void Awake() => s_live.Add((T)this);
        public void OnDestroy() => s_live.Remove((T)this);

        protected static T Find(Vector3 point) =>
            s_live.Find(run => Vector3.Distance(run.transform.position, point) <= run.m_radius);
    }
}

namespace PassiveTree.Encounters.Halls
{
    public class HallsRun : Encounter<HallsRun>
    {
        public static HallsRun At(Vector3 point) => Find(point);
    }
}

namespace PassiveTree.Encounters.HallMaps
{
    public class HallMapRun : Encounter<HallMapRun>
    {
        public static HallMapRun At(Vector3 point) => Find(point);
    }
}

namespace PassiveTree.Encounters.Mirror
{
    public class MirrorRoom : MonoBehaviour
    {
        public static MirrorRoom Active;

        public void Awake() => Active = this;
        public void OnDestroy() => Active = null;
    }
}
