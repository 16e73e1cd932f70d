// Stand-in for the Unity engine (UnityEngine.InputSystem.Controls): input controls holding the state the host sets. Not Unity; plain holder/logic for this program.
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem.Controls
{
    public partial class InputControl<TValue> where TValue : struct
    {
        internal TValue value;
        public TValue ReadValue() => value;
    }

    public partial class Vector2Control : InputControl<Vector2> { }

    public partial class ButtonControl : InputControl<float>
    {
        int downFrame = -1, upFrame = -1;
        public bool isPressed => value > 0;
        public bool wasPressedThisFrame => downFrame == InputStandIn.frame;
        public bool wasReleasedThisFrame => upFrame == InputStandIn.frame;

        // Called at the start of a frame; a change of state marks this frame.
        internal void Set(bool down)
        {
            if (down == isPressed) return;
            value = down ? 1 : 0;
            if (down) downFrame = InputStandIn.frame; else upFrame = InputStandIn.frame;
        }
        internal void Clear() { value = 0; downFrame = upFrame = -1; }
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key k) { keyCode = k; }
    }
}
