/*
 * An asset-based event that carries an int. The parameterless Invoke raises it with a count of 1.
 */
using UnityEngine;
using UnityEngine.Events;

[CreateAssetMenu(menuName = "Game/Event")]
public class ScriptableEvent : ScriptableObject {

    [System.Serializable]
    public class ScriptableUnityEvent : UnityEvent<int> { }
    public ScriptableUnityEvent Event;

    public void Invoke()
    {
        Event.Invoke(1);
    }

    public void Invoke(int count)
    {
        Event.Invoke(count);
    }
}
