using System;

namespace AlternatingRapier {
// Successful Heavy Parry opens one bonus only if Humanoid.StartAttack accepts a second input.
// Rejected inputs must preserve the window.
internal sealed class RiposteWindow {
	internal const float DefaultDuration = 4f;
	float expiresAt; bool ready;
	/// <summary>
	/// Only a 2-second duration not yet upgraded becomes 4; every other value, and a second call,
	/// passes through unchanged.
	/// </summary>
	internal static float UpgradeDuration(float duration, bool alreadyUpgraded) {
		return !alreadyUpgraded && duration == 2f ? DefaultDuration : duration;
	}
	/// <summary>
	/// A zero or negative duration leaves the window not ready; a negative one also cannot move the
	/// expiry before now.
	/// </summary>
	internal void Grant(float now, float duration) { expiresAt = now + Math.Max(0f, duration); ready = duration > 0f; }
	internal bool IsReady(float now) { return ready && now < expiresAt; }
	/// <summary>
	/// Consumes even when expired, so one call always spends the window.
	/// </summary>
	internal bool Consume(float now) { bool available = IsReady(now); Clear(); return available; }
	internal void Clear() { ready = false; }
}
}
