// Stand-in for the Unity engine: Camera and Camera.main.
using System.Linq;

namespace UnityEngine;

public class Camera : Behaviour
{
    // The first enabled camera on an active object tagged MainCamera.
    public static Camera main => FindAll<Camera>(false).FirstOrDefault(camera => camera.isActiveAndEnabled && camera.CompareTag("MainCamera"));
}
