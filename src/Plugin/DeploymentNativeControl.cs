/*
 * Controls the native deployment controls while the plugin's deploy screen is open. It reaches the
 * game's private brush, camera and placement UI members through HarmonyLib reflection and records
 * their original values when created. Tick must then be called every frame to keep those controls
 * overridden. Dispose puts the recorded values back, but only if the same game mode and camera are
 * still current.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UE = UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Takes over the native deployment controls while the plugin's deploy screen is open: the
    // placement brush is stopped, the native placement UI is hidden and inert, and the camera and
    // the cursor manager are driven from here. Dispose restores what was there before.
    internal sealed class DeploymentNativeControl : IDisposable
    {
        /// <summary>
        /// Reflection handles that may be null if the member is not found. ReadBool and the
        /// null-conditional reads below then fall back to defaults.
        /// </summary>
        private static readonly FieldInfo BrushUpdates = AccessTools.Field(typeof(UnitPlacementBrush), "m_shouldUpdate");
        private static readonly FieldInfo CameraAllowed = AccessTools.Field(typeof(SandboxPlacementCamera), "m_AllowMovement");
        private readonly BaseGameMode _mode;
        private readonly UnitPlacementBrush _brush;
        private readonly SandboxPlacementCamera _camera;
        /// <summary>
        /// The values from before the takeover, which Dispose restores.
        /// </summary>
        private readonly bool _brushWasUpdating;
        private readonly bool _cameraWasAllowed;

        public static DeploymentNativeControl Enter()
        {
            return new DeploymentNativeControl();
        }

        /// <summary>
        /// Removes a unit while leaving the team's placement budget as it was. The budget is read
        /// first and written back in finally, so any change the removal makes is undone even if the
        /// removal throws. Outside placement, or when there is no budget, the unit is simply
        /// removed.
        /// </summary>
        public static void RemoveUnit(Unit unit)
        {
            if (unit == null) return;
            var budget = TabsAdapter.Mode?.BattleBudget;
            if (!TabsAdapter.InPlacement || budget == null)
            {
                TabsAdapter.RemoveUnit(unit);
                return;
            }
            var team = unit.Team;
            int before = budget.GetBudget(team);
            try
            {
                TabsAdapter.RemoveUnit(unit);
            }
            finally
            {
                budget.SetBudget(team, before);
            }
        }

        private DeploymentNativeControl()
        {
            _mode = TabsAdapter.Mode;
            _brush = _mode?.Brush;
            _camera = _mode?.PlacementCamera;
            // Creating the object fails outright rather than running with a missing brush or
            // camera.
            if (_brush == null || _camera == null) throw new InvalidOperationException("The native deployment camera is not ready.");
            _brushWasUpdating = ReadBool(BrushUpdates, _brush, true);
            _cameraWasAllowed = ReadBool(CameraAllowed, _camera, true);
            _motion = CameraMotion?.GetValue(_camera) as CameraMovement;
            // If the force field cannot be read, 50 is used.
            _placementForce = PlacementForce?.GetValue(_camera) is float force ? force : 50f;
            // A CanvasGroup is added if the placement UI has none. Its alpha, interactable and
            // raycast settings are recorded before Tick overwrites them.
            if (PlacementUi?.GetValue(_mode, null) is PlacementUI ui && ui != null)
            {
                _ui = ui.GetComponent<CanvasGroup>();
                if (_ui == null) _ui = ui.gameObject.AddComponent<CanvasGroup>();
                _alpha = _ui.alpha;
                _interactable = _ui.interactable;
                _raycasts = _ui.blocksRaycasts;
            }
            // Applies the takeover at once, without waiting for the first frame's Tick.
            Tick(true);
        }

        // Keeps the brush stopped and the native UI hidden every frame. A freed pointer in free look
        // pauses the cursor manager and holds the camera, which then stays held for a few frames.
        // Scroll input is replayed to the native camera motion while nothing else has the pointer.
        public void Tick(bool allowCamera = true, bool freePointer = false)
        {
            // When the mode or camera has changed, or the object has been disposed, this only
            // unpauses the cursor manager and leaves the new controls alone.
            if (_disposed || _camera == null || TabsAdapter.Mode != _mode || _mode.PlacementCamera != _camera)
            {
                PauseCursorManager(false);
                return;
            }
            var looking = _camera.IsInFreeLook();
            var teardown = freePointer && looking;
            PauseCursorManager(teardown);
            // Trace: on the frame the pointer is freed, the count is set to 2. The next two frames
            // decrement it to 1 and then 0 while holding the camera, and the frame after that
            // allows movement. Leaving free look resets the count to 0 at once.
            if (teardown) _settleFrames = 2;
            _pointerFreed = teardown;
            if (!looking) _settleFrames = 0;
            if (teardown) allowCamera = false;
            else if (_settleFrames > 0)
            {
                _settleFrames--;
                allowCamera = false;
            }
            _brush.ShouldUpdate(false);
            _camera.AllowMovement(allowCamera);
            if (_ui != null)
            {
                // Hidden and inert, never removed.
                _ui.alpha = 0;
                _ui.interactable = false;
                _ui.blocksRaycasts = false;
            }
            var current = EventSystem.current;
            // Scroll zoom is replayed only when there is no active EventSystem, no free look, no
            // camera block and the game is not paused.
            if (allowCamera && _motion != null && (current == null || !current.isActiveAndEnabled) && !SandboxPlacementCamera.InFreeLook && !UIScreenInputBlocker.BlockCameraMovement && !_mode.TimeService.IsPaused())
            {
                var scroll = Input.mouseScrollDelta.y;
                if (Mathf.Abs(scroll) > 0.001f)
                {
                    // Speed grows with the square root of the camera height, clamped to 10–50. At
                    // y = 400 it is 20, and at y = 25 it would be 5, so it is raised to 10. With a
                    // force of 50 and one scroll notch, 20 × 1 × 50 × 0.3 gives 300 along the
                    // camera's forward direction.
                    var height = Mathf.Clamp(Mathf.Sqrt(Mathf.Abs(_camera.transform.position.y)), 10f, 50f);
                    _motion.ApplyVelocityRaw(height * scroll * _placementForce * 0.3f * _camera.transform.forward);
                }
            }
        }

        private static bool ReadBool(FieldInfo field, object instance, bool fallback)
        {
            return field?.GetValue(instance) is bool value ? value : fallback;
        }

        private bool Current => !_disposed && _camera != null && TabsAdapter.Mode == _mode && _mode.PlacementCamera == _camera;
        public bool Looking => Current && _camera.IsInFreeLook();
        public bool PointerFree => Looking && _pointerFreed;
        public void ToggleLook()
        {
            if (!Current || _camera.IsReturning) return;
            // The game mode's own free-look methods are preferred when they were found. Otherwise
            // the camera's toggle is used.
            var toggle = _camera.IsInFreeLook() ? ExitFreeLook : EnterFreeLook;
            if (toggle != null) toggle.Invoke(_mode, null);
            else _camera.ToggleFreeLook();
        }

        public void Dispose()
        {
            if (_disposed) return;
            PauseCursorManager(false);
            // Leave free look before handing the native controls back.
            if (Looking && TabsAdapter.InPlacement) { try { ToggleLook(); } catch (Exception) { } }
            _disposed = true;
            if (_ui != null)
            {
                _ui.alpha = _alpha;
                _ui.interactable = _interactable;
                _ui.blocksRaycasts = _raycasts;
            }
            // Restores the brush and camera only if they still belong to the current mode, so a
            // newer mode's controls are not overwritten.
            if (_camera != null && TabsAdapter.Mode == _mode && _mode.PlacementCamera == _camera)
            {
                _brush.ShouldUpdate(_brushWasUpdating);
                _camera.AllowMovement(_cameraWasAllowed);
            }
        }

        private bool _disposed;
        private bool _pointerFreed;
        // Frames the camera stays held after the pointer was freed.
        private int _settleFrames;
        private readonly CameraMovement _motion;
        private readonly float _placementForce;
        private static readonly PropertyInfo PlacementUi = AccessTools.Property(typeof(BaseGameMode), "PlacementUI");
        private readonly CanvasGroup _ui;
        private readonly bool _interactable;
        private readonly bool _raycasts;
        private readonly float _alpha;
        private static readonly MethodInfo EnterFreeLook = AccessTools.Method(typeof(BaseGameMode), "EnterFreelook");
        private static readonly MethodInfo ExitFreeLook = AccessTools.Method(typeof(BaseGameMode), "ExitFreeLook");
        private static readonly FieldInfo CameraMotion = AccessTools.Field(typeof(SandboxPlacementCamera), "m_cameraMovement");
        private static readonly FieldInfo PlacementForce = AccessTools.Field(typeof(SandboxPlacementCamera), "m_PlacementCameraForce");
        private CursorManager _cursorManager;
        private bool _cursorManagerPaused;

        // Pauses the game's cursor manager while the pointer is freed and re-enables it afterwards.
        private void PauseCursorManager(bool pause)
        {
            try
            {
                if (pause && !_cursorManagerPaused)
                {
                    // The cursor manager is looked up once, the first time a pause is needed, and
                    // then reused.
                    if (_cursorManager == null) _cursorManager = UnityEngine.Object.FindObjectOfType<CursorManager>();
                    if (_cursorManager != null && _cursorManager.enabled)
                    {
                        _cursorManager.enabled = false;
                        // The flag is set only if this code disabled the manager, so unpausing
                        // never enables a manager that was already off.
                        _cursorManagerPaused = true;
                    }
                }
                else if (!pause && _cursorManagerPaused)
                {
                    _cursorManagerPaused = false;
                    if (_cursorManager != null) _cursorManager.enabled = true;
                }
            }
            catch (Exception) { _cursorManagerPaused = false; }
        }
    }
}
