// Stand-in for UnityEngine.SceneManagement, UnityEngine.Events, the Input System and
// UnityEngine.UI: scene loads with their event, input actions whose state the host sets, and
// images holding a sprite.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene _active = new Scene { name = "SampleScene" };
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => _active;
        /// <summary>Loads at once; a single load first destroys every object not kept by
        /// DontDestroyOnLoad and makes the new scene the active one.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene { name = sceneName };
            if (mode == LoadSceneMode.Single) { Engine.UnloadScene(); _active = scene; }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        bool _pressed;
        public string name { get; }
        public InputAction(string name = null) { this.name = name; }
        public bool IsPressed() => _pressed;
        /// <summary>Stand-in only: the host's device state for this action.</summary>
        public void SetPressed(bool pressed) => _pressed = pressed;
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputAction> _actions = new List<InputAction>();
        public void AddAction(InputAction action) => _actions.Add(action);
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = _actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "'");
            return found;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions;
    }

    public class ButtonControl
    {
        public bool isPressed { get; internal set; }
    }

    /// <summary>No mouse device is attached to the stand-in, so current stays null.</summary>
    public class Mouse
    {
        public static Mouse current { get; internal set; }
        public ButtonControl leftButton { get; } = new ButtonControl();
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
    }
}
