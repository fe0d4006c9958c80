// Stand-in of the Unity engine (not the engine): the input devices (pressed by the host), the
// navigation agent (no NavMesh is baked: it walks straight to its destination) and scenes.
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        internal static readonly List<ButtonControl> all = new List<ButtonControl>();
        internal int pressedFrame = -1;

        internal ButtonControl(string name)
        {
            this.name = name;
            all.Add(this);
        }

        public string name { get; }

        /// <summary>
        /// True in the frame after Host.Press only.
        /// </summary>
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool isPressed => wasPressedThisFrame;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public ButtonControl eKey { get; } = new ButtonControl("e");
        public ButtonControl qKey { get; } = new ButtonControl("q");
        public ButtonControl spaceKey { get; } = new ButtonControl("space");
        public ButtonControl enterKey { get; } = new ButtonControl("enter");
        public ButtonControl escapeKey { get; } = new ButtonControl("escape");
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
    }

    public sealed class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();
        public ButtonControl buttonSouth { get; } = new ButtonControl("buttonSouth");
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool isStopped { get; set; }
        public bool pathPending => false;
        public bool hasPath { get; private set; }
        public Vector3 destination { get; private set; }
        public Vector3 velocity { get; private set; }
        public bool isOnNavMesh => isActiveAndEnabled;
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.", this);
                return false;
            }

            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        /// <summary>
        /// One frame of walking in a straight line, stopping at stoppingDistance.
        /// </summary>
        internal void Walk(float deltaTime)
        {
            Vector3 toTarget = destination - transform.position;
            float step = Mathf.Min(speed * deltaTime, toTarget.magnitude - stoppingDistance);
            if (!isActiveAndEnabled || !hasPath || isStopped || step <= 0f || deltaTime <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }

            Vector3 move = toTarget.normalized * step;
            transform.position += move;
            velocity = move / deltaTime;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Engine.activeSceneName };

        /// <summary>
        /// At the end of the frame every object not kept with DontDestroyOnLoad is destroyed and the
        /// named scene becomes active; its content is the host's to create.
        /// </summary>
        public static void LoadScene(string sceneName) => Engine.pendingSceneLoad = sceneName;
    }
}
