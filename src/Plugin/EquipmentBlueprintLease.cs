using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>A hero's blueprint copy for one battle, with its horse and forged pieces. The copies outlive the
    /// battle while a unit built from them still stands, and are destroyed with the last such unit.</summary>
    internal sealed class EquipmentBlueprintLease
    {
        public readonly UnitBlueprint Blueprint;
        public UnitBlueprint Mount;
        public readonly List<Object> Owned = new List<Object>();
        readonly List<Unit> _retained = new List<Unit>();
        bool _released;

        public EquipmentBlueprintLease(UnitBlueprint blueprint) { Blueprint = blueprint; }

        public void Retain(Unit unit) { if (unit != null && !_retained.Contains(unit)) _retained.Add(unit); }

        /// <summary>The battle is over: free the copies now, or when the last retained unit goes.</summary>
        public void ReleaseSession()
        {
            if (_released) return;
            _released = true;
            var alive = _retained.Where(u => u != null).ToList();
            if (alive.Count == 0) { Destroy(); return; }
            int left = alive.Count;
            foreach (var unit in alive)
                unit.gameObject.AddComponent<LeaseKeeper>().Gone = () => { if (--left == 0) Destroy(); };
        }

        void Destroy()
        {
            foreach (var asset in new Object[] { Blueprint, Mount }.Concat(Owned)) if (asset != null) Object.Destroy(asset);
            Owned.Clear();
        }

        sealed class LeaseKeeper : MonoBehaviour
        {
            public System.Action Gone;
            void OnDestroy() { Gone?.Invoke(); Gone = null; }
        }
    }
}
