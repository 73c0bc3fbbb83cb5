using System;
using System.Collections;
using UnityEngine;

public class WWWUtil : MonoBehaviour {
    /// <summary>
    /// Calls back once the request is done; ok is true when it has no error.
    /// </summary>
    public static void Wait(WWW www, Action<WWW, bool> callback) {
        var runner = new GameObject("WWWUtil").AddComponent<WWWUtil>();
        runner.StartCoroutine(runner.WaitFor(www, callback));
    }

    IEnumerator WaitFor(WWW www, Action<WWW, bool> callback) {
        while (!www.isDone) {
            yield return null;
        }
        Destroy(gameObject);
        callback(www, string.IsNullOrEmpty(www.error));
    }
}
