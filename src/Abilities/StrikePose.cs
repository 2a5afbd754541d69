namespace Vampirizm.Abilities
{
    // One frame of the strike body pose: angles in degrees, offsets in metres.
    public sealed class StrikePose
    {
        public int Side;
        public int Lead;
        public float HipsYaw, SpineYaw, Spine1Yaw, ChestYaw;
        public float HipsPitch, SpinePitch, Spine1Pitch, ChestPitch;
        public float HipsRoll, HipsSide, HipsDrop;
        public float RightShoulderRoll, LeftShoulderRoll, RightShoulderYaw, LeftShoulderYaw;
        public float NeckYaw, HeadYaw, HeadPitch;
        public float ThighCounterYaw, ThighCounterPitch;
        public float LeadThighPitch, LeadKneeBend, RearThighPitch, RearKneeBend;
    }
}
