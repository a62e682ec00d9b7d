/*
 * Names the styles available for the second thrust and the third slash.
 */
namespace AlternatingRapier {
 public enum SecondThrustStyle { ForwardSweep, PalmUpShoulder }
 public enum ThirdSlashStyle { FrontDiagonal, RightSideWheel }
}
