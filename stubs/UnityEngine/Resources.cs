// Stand-in for the Unity engine: Resources.FindObjectsOfTypeAll.
namespace UnityEngine;

public static class Resources
{
    // Unlike FindObjectsOfType, also inactive objects and ones in no loaded scene.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true);
}
