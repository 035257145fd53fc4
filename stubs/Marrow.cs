/*
 * Stand-in for the game's Marrow assemblies (Il2CppSLZ.Marrow with .Data and .Warehouse): hands,
 * the entity component on a prop, and an asset warehouse holding the one crate src/ spawns, the
 * ID card prop: a card-sized mesh with a renderer and a rigidbody with gravity.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow {
    public class Hand : MonoBehaviour {
        public GameObject m_CurrentAttachedGO;
    }

    public class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Data {
    public sealed class Spawnable {
        public SpawnableCrateReference crateRef;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse {
    public sealed class SpawnableCrate {
        public string Barcode { get; init; }
        public string Title { get; init; }
        internal Func<GameObject> Build { get; init; }
        /// <summary>
        /// Used by the Fusion stand-in's spawner to make the crate's prop.
        /// </summary>
        public GameObject Instantiate(Vector3 position, Quaternion rotation) {
            var prop = Build();
            prop.transform.position = position; prop.transform.rotation = rotation;
            return prop;
        }
    }

    public sealed class SpawnableCrateReference {
        public string Barcode { get; }
        public SpawnableCrateReference(string barcode) { Barcode = barcode; }
        public bool TryGetCrate(out SpawnableCrate crate) => AssetWarehouse.Instance.crates.TryGetValue(Barcode ?? "", out crate);
    }

    public sealed class AssetWarehouse {
        public static AssetWarehouse Instance { get; } = new();
        internal readonly Dictionary<string, SpawnableCrate> crates = new();
        AssetWarehouse() {
            Add(new SpawnableCrate { Barcode = "SLZ.BONELAB.Content.Spawnable.PropIDCard", Title = "Prop - ID Card", Build = () => {
                var prop = new GameObject("Prop - ID Card");
                prop.AddComponent<MarrowEntity>();
                prop.AddComponent<Rigidbody>();
                var mesh = new GameObject("ID Card Mesh");
                mesh.transform.SetParent(prop.transform, false);
                mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "IDCard", bounds = new Bounds(Vector3.zero, new Vector3(.085f, .054f, .002f)) };
                mesh.AddComponent<MeshRenderer>();
                return prop;
            } });
        }
        void Add(SpawnableCrate crate) => crates[crate.Barcode] = crate;
    }
}
