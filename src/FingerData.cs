/*
 * Holds one finger's average local movement as a single vector.
 */
using UnityEngine;

public class FingerData {
    public Vector3 averageLocalDelta;
}
