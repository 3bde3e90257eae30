// Stand-in for the "RPG Character Controller" asset by John Stairs (namespaces JohnStairs.RCC...): the controller
// (walking from the movement axes), the camera and view-frustum components (inert here), the MMO motor (gravity onto
// the ground below through the CharacterController, grounded within GroundedTolerance, swimming while inside a Water
// volume, riding moving ground through ITransportable) and Water (surface at the top of its collider).
using System.Linq;
using JohnStairs.RCC.Character;
using UnityEngine;

namespace JohnStairs.RCC
{
    public class Water : MonoBehaviour
    {
        public float GetHeight()
        {
            var area = GetComponent<Collider>();
            return area != null ? area.bounds.max.y : transform.position.y;
        }
    }

    /// <summary>Moves the character from the movement axes (W/S forward and back along its facing, A/D sideways) through
    /// its CharacterController, at walking speed or, with Shift held, at running speed.</summary>
    public class RPGController : MonoBehaviour
    {
        private const float WalkSpeed = 5f, RunSpeed = 10f;

        private void Update()
        {
            var input = Vector3.ClampMagnitude(new Vector3(Input.GetAxis("Horizontal"), 0f, Input.GetAxis("Vertical")), 1f);
            if (input == Vector3.zero) return;
            var speed = Input.GetKey("left shift") || Input.GetKey("right shift") ? RunSpeed : WalkSpeed;
            GetComponent<CharacterController>().Move(transform.rotation * input * (speed * Time.deltaTime));
        }
    }
}

namespace JohnStairs.RCC.Character
{
    public interface ITransportable
    {
        Transform GetTransform();
        float GetColliderRadius();
        bool IsMovingWithMovingGround();
        bool IsGroundAffectingJumping();
        void OnExternalMovement(Vector3 movement, Quaternion rotation);
    }
}

namespace JohnStairs.RCC.Character.Cam
{
    public class RPGCamera : MonoBehaviour { }
    public class RPGViewFrustum : MonoBehaviour { }
}

namespace JohnStairs.RCC.Character.Motor
{
    [RequireComponent(typeof(CharacterController))]
    public class RPGMotorMMO : MonoBehaviour, ITransportable
    {
        public LayerMask IgnoredLayers;
        public float GroundedTolerance = 0.16f;
        public float Gravity = 25f;
        public bool MoveWithMovingGround = true;
        public bool GroundAffectsJumping;
        public bool Flying;
        private float _fallSpeed;

        /// <summary>The water volume entered last; left on trigger exit (or cleared by the program after a teleport).</summary>
        public Water CurrentWater { get; set; }

        private CharacterController Controller => GetComponent<CharacterController>();

        /// <summary>Distance from the feet down to the nearest walkable collider; infinity when there is none.</summary>
        private float GroundDistance()
        {
            var c = Controller;
            var feet = transform.TransformPoint(c.center) - Vector3.up * (c.height * 0.5f);
            var hits = Physics.RaycastAll(new Ray(feet + Vector3.up * c.radius, Vector3.down), 1000f, ~IgnoredLayers.value, QueryTriggerInteraction.Ignore);
            var own = hits.Where(h => !h.collider.transform.IsChildOf(transform)).Select(h => h.distance - c.radius);
            return own.DefaultIfEmpty(float.PositiveInfinity).Min();
        }

        public bool IsGrounded() => GroundDistance() <= GroundedTolerance;
        public bool IsSwimming() => CurrentWater != null && CurrentWater.GetHeight() > transform.position.y + Controller.height * 0.5f;
        public bool IsFlying() => Flying;

        private void Update()
        {
            if (IsSwimming() || IsFlying()) { _fallSpeed = 0f; return; }
            var gap = GroundDistance();
            if (gap <= 0.001f) { _fallSpeed = 0f; return; }
            _fallSpeed += Gravity * Time.deltaTime;
            Controller.Move(Vector3.down * Mathf.Min(_fallSpeed * Time.deltaTime, gap));
        }

        private void OnTriggerEnter(Collider other)
        {
            var water = other.GetComponentInParent<Water>();
            if (water != null) CurrentWater = water;
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.GetComponentInParent<Water>() == CurrentWater) CurrentWater = null;
        }

        public Transform GetTransform() => transform;
        public float GetColliderRadius() => Controller.radius;
        public bool IsMovingWithMovingGround() => MoveWithMovingGround;
        public bool IsGroundAffectingJumping() => GroundAffectsJumping;

        /// <summary>Told of a move something else already made (the character stands where it was put): the fall restarts from there.</summary>
        public void OnExternalMovement(Vector3 movement, Quaternion rotation) => _fallSpeed = 0f;
    }
}
