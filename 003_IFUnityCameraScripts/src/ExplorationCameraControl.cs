/*
 * Switches between a follow camera and a scenic exploration camera purely by Cinemachine priority,
 * and can feed targets into a CameraTargetGroupProvider for the scenic shot. Awake drops both
 * cameras to the inactive priority, so neither starts live. IsActive only records Activate and
 * Deactivate calls. ShowFollow and ShowScenic do not check it, so calling them after Deactivate
 * raises an exploration camera again.
 */
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using Unity.Cinemachine;
using UnityEngine;

namespace IF.Unity.Camera.Scripts
{
    // Owns the exploration cameras' Cinemachine priorities: the shown camera
    // gets the active priority, the other one the inactive priority.
    // Activate() shows the follow camera; Deactivate() drops both cameras to
    // the inactive priority so the gameplay cameras take over again.
    public class ExplorationCameraControl : StrictMonoBehaviour
    {
        [Header("Virtual cameras")]
        [Tooltip("Follows Companion during exploration. Set its Follow/LookAt to the companion in the scene.")]
        [SerializeField]
        CinemachineCamera _followCam;
        
        [Tooltip("Optional wide overview shown when the fleet is healthy (no points of interest).")]
        [SerializeField]
        CinemachineCamera _scenicCam;

        [Header("Optional dynamic scenic framing")]
        [Tooltip("If set, ShowScenic can (re)populate this target group so the overview frames live facilities.")]
        [SerializeField]
        CameraTargetGroupProvider _scenicTargetGroup;

        [Header("Priorities")]
        [Tooltip("Priority applied to the active exploration camera so it wins over the gameplay cameras.")]
        [SerializeField]
        int _activePriority = 100;
        
        [Tooltip("Priority applied to the exploration cameras while INACTIVE. Must be below your"
            + " gameplay vcams so they reclaim control on exit — restoring to the authored value"
            + " (often 0) can tie and leave the follow cam stuck live.")]
        [SerializeField]
        int _inactivePriority = -100;

        protected override void Awake()
        {
            base.Awake();
            SetPriority(_followCam, _inactivePriority);
            SetPriority(_scenicCam, _inactivePriority);
        }

        public bool IsActive { get; private set; }

        public void Activate()
        {
            IsActive = true;
            ShowFollow();
        }

        public void Deactivate()
        {
            IsActive = false;
            SetPriority(_followCam, _inactivePriority);
            SetPriority(_scenicCam, _inactivePriority);
        }
        
        public void ShowFollow()
        {
            SetPriority(_scenicCam, _inactivePriority);
            SetPriority(_followCam, _activePriority);
        }

        public void ShowScenic()
        {
            // Without a scenic camera the request falls back to the follow view, so the follow
            // camera gets the active priority instead.
            if (_scenicCam == null)
            {
                ShowFollow();
                return;
            }
            SetPriority(_followCam, _inactivePriority);
            SetPriority(_scenicCam, _activePriority);
        }

        // Adds the given targets to the scenic target group.
        // No-op unless a _scenicTargetGroup is wired.
        public void SetScenicTargets(IReadOnlyList<Transform> targets, float weight = 1f, float radius = 2f)
        {
            // Targets are only added, never replaced, so earlier scenic targets stay in the group.
            // Null entries are skipped. If the provider has not run Start yet, the entries are
            // staged there until it does.
            if (_scenicTargetGroup == null || targets == null)
            {
                return;
            }
            for (var i = 0; i < targets.Count; i++)
            {
                if (targets[i] != null)
                {
                    _scenicTargetGroup.Add(targets[i], weight, radius);
                }
            }
        }

        /// <summary>
        /// A null camera is skipped, so either camera slot can be left unassigned.
        /// </summary>
        static void SetPriority(CinemachineCamera cam, int value)
        {
            if (cam != null)
            {
                cam.Priority = value;
            }
        }
    }
}
