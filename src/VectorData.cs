using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The physics state of one mesh vertex: its velocity, its fixed and bubble flags and its links to
/// the neighbours that pull it back.
/// </summary>
public class VectorData {
    public class Constraint {
        public int i;
        public float restDistance;
        public float strength;
        public bool isActive = true;
    }

    public Vector3 velocity;
    public bool isBubble;
    public bool isLastFixed;
    public bool isCurrentlyFixed;
    public bool isPermanentlyFixed;
    public bool isFlipped;
    public bool isTorn;
    public List<int> childBubbles;
    public List<Constraint> constraints = new List<Constraint>();

    public VectorData(bool isBorder) {
        isPermanentlyFixed = isBorder;
        isCurrentlyFixed = isBorder;
        isLastFixed = isBorder;
    }

    public void AddConstraint(int i, float restDistance, float strength) {
        constraints.Add(new Constraint() { i = i, restDistance = restDistance, strength = strength });
    }
}
