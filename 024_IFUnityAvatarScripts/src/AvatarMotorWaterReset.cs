namespace IF.Unity.Avatar.Scripts
{
    using JohnStairs.RCC;
    using JohnStairs.RCC.Character.Motor;
    using UnityEngine;

    /// <summary>
    /// Bug #3698: after a teleport the motor still believes it is in the water it left (no trigger exit fires
    /// for a jump). Its water state is set to the water at the arrival point, or none.
    /// </summary>
    public static class AvatarMotorWaterReset
    {
        public static void Apply(RPGMotorMMO motor)
        {
            if (motor == null)
            {
                return;
            }

            Water found = null;
            var position = motor.transform.position;
            foreach (var candidate in Physics.OverlapSphere(position, motor.GetColliderRadius(), ~0, QueryTriggerInteraction.Collide))
            {
                var water = candidate.GetComponentInParent<Water>();
                if (water != null && water.GetHeight() > position.y)
                {
                    found = water;
                    break;
                }
            }

            motor.CurrentWater = found;
        }
    }
}
