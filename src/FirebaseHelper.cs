/*
 * Checks Firebase's dependencies asynchronously. It sets the static isInitialized flag only when
 * they are available; otherwise it logs an error and leaves the flag unset.
 */
using System.Threading.Tasks;
using UnityEngine;
using Firebase;

public class FirebaseHelper {
    public static bool isInitialized;

    public void CheckForDependencies() {
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task => {
            if (task.Result == DependencyStatus.Available) {
                isInitialized = true;
            } else {
                Debug.LogError("Could not resolve all Firebase dependencies: " + task.Result);
            }
        }, TaskContinuationOptions.ExecuteSynchronously);
    }
}
