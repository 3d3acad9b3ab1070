/*
 * Holds references to a weapon's transforms, meshes and objects plus vectors, angles and poses for
 * their motion; it has only public fields and no methods, so whatever fills it sets every value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Graphite.Weapons
{
    public class WeaponParts
    {
        public Transform root;
        public Transform mag, magWell, magGrab;
        public Mesh magMesh;
        public Transform bolt;
        public Vector3 boltTravel;
        public Transform charge;
        public Transform chargeLift, chargeGrab;
        public Vector3 chargeTravel;
        public Vector3 liftEuler;

        public Transform slideGrab;
        public Transform breakPivot, topLever, breechSeat;
        public float breakAngle;
        public Transform crane, cylinder, ejector, hammer, craneGrab, ejectorGrab, loaderSeat;
        public Vector3 craneOpen;
        public Vector3 ejectorTravel;
        public Vector3 hammerCocked;
        public GameObject[] chambers;
        public GameObject[] heldRounds;
        public GameObject shellInHand;
        public Mesh heldMesh;
        public Transform muzzle, muzzle2, eject, sight, laser;
        public Transform rightHand, leftHand, leftAnchor;
        public Vector3 rightHandRest;
        /// <summary>
        /// Left unassigned, this is the all-zero quaternion, not identity, so it must be set before
        /// use as a rotation.
        /// </summary>
        public Quaternion rightHandRestRot;
        public CasingKind casing;
        public Vector3 pivot;
        /// <summary>
        /// Readonly and created with the object, so it is never null and can't be replaced, though
        /// its contents can change.
        /// </summary>
        public readonly List<Renderer> renderers = new List<Renderer>();
    }
}
