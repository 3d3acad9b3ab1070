using System;
using Graphite.Rendering;
using UnityEngine;

namespace Graphite
{
	/// <summary>
	/// First-person mover: analog accel/decel velocity, slide momentum owned by the
	/// slide state, coyote + buffered jumps, stand-up clearance guard, mantling,
	/// vaulting, wall running and wall jumps. Grounded turning is snappy; air
	/// redirection is slow and capped so the player is never helpless.
	/// All sizes in metres, speeds in m/s.
	/// </summary>
	[RequireComponent(typeof(CharacterController))]
	public class PlayerMotor : MonoBehaviour
	{
		[Header("Speeds (m/s)")]
		public float walkSpeed = 4.7f;
		public float sprintSpeed = 7.6f;
		public float crouchSpeed = 2.6f;
		public float aimSpeedMultiplier = 0.62f;

		[Header("Acceleration")]
		public float groundAcceleration = 62f;
		public float groundFriction = 11f;
		public float airAcceleration = 16f;

		[Header("Jump & gravity")]
		public float jumpHeight = 1.15f;
		public float gravity = 24f;
		public float coyoteTime = 0.12f;
		public float jumpBuffer = 0.15f;

		[Header("Crouch & slide")]
		public float standHeight = 1.8f;
		public float crouchHeight = 1.1f;
		public float standEye = 1.64f;
		public float crouchEye = 0.98f;
		public float slideBoost = 10.8f;
		public float slideFriction = 5.2f;
		public float slideMinSpeed = 3.4f;

		[Header("Stamina")]
		public float sprintEndurance = 11f;
		public float staminaRegen = 0.28f;
		public float staminaRegenDelay = 0.7f;
		public float Stamina { get; private set; } = 1f;
		public bool  Winded  { get; private set; }

		[Header("Parkour")]
		public float maxMantleHeight = 2.0f;
		public float wallRunTime = 1.35f;

		[Header("Gait")]
		public float walkStride = 2.9f;
		public float sprintStride = 3.9f;

		public Transform eyeRoot;

		/// <summary>Global speed scale (status effects / minigames). 1 = normal.</summary>
		public float SpeedMultiplier = 1f;
		/// <summary>If true, the controller slides eyeRoot between stand/crouch height.</summary>
		public bool ControlEyeHeight = true;

		/// <summary>Query set by LocalPlayer: true while ADS (blocks sprint).</summary>
		public Func<bool> SprintBlocked;
		public Func<bool> Aiming;

		public Vector3 Velocity => _velocity;
		public Vector3 HorizontalVelocity => new(_velocity.x, 0, _velocity.z);
		public bool Grounded { get; private set; }
		public bool Sprinting { get; private set; }
		public bool Crouching { get; private set; }
		public bool Sliding { get; private set; }
		/// <summary>Accumulated stride phase in radians (one step = 2π).</summary>
		public float StepPhase { get; private set; }
		public float MoveAmount { get; private set; }
		public float CrouchAmount { get; private set; }
		public float AirTime { get; private set; }
		public bool Mantling { get; private set; }
		public bool Vaulting { get; private set; }
		public int WallRunSide { get; private set; }
		public bool WallRunning => WallRunSide != 0;

		public event Action<float> MantleStarted;
		public event Action WallJumped;
		public event Action<float> Landed;
		public event Action Jumped;
		public event Action Footstep;
		public event Action SlideStarted;
		public event Action SlideCancelled;

		/// <summary>Frozen by minigames / menus: no look-driven move, gravity only.</summary>
		public bool Frozen;

		CharacterController _cc;
		Vector3 _velocity;
		/// <summary>
		/// Timestamps start at -10 so every elapsed-time check reads as long ago at spawn.
		/// </summary>
		float _lastGroundedTime = -10;
		float _lastJumpPressTime = -10;
		float _slideTimer;
		float _lastSlideStart = -10;
		float _lastSprintTime = -10;
		float _lastSlideEnd = -10;
		float _lastWallJumpTime = -10;
		float _height;
		bool _wantsCrouch;
		float _prevPhase;
		bool _wasSliding;

		struct Ledge
		{
			public Vector3 start, top, land;
			public float height;
			public bool vault, crouch;
		}

		Ledge _ledge;
		float _mantleT, _mantleLen;
		Vector3 _mantleFwd;
		float _mantleCarry;
		Vector3 _wallNormal, _lastWallNormal;
		float _wallRunT, _wallStepT;
		int _wallJumps;
		float _sprintCarry;

		void Awake()
		{
			_cc     = GetComponent<CharacterController>();
			_height = standHeight;
			ApplyHeight(standHeight);
		}

		void Update()
		{
			float dt = Time.deltaTime;
			// Paused frames, where deltaTime is 0, change no state.
			if (dt <= 0) return;

			Vector2 input = Frozen ? Vector2.zero : GInput.Move;
			bool aiming = Aiming != null && Aiming();

			// Crouch key: press while sprinting fast -> slide; press otherwise -> toggle crouch.
			if (!Frozen && GInput.CrouchPressed)
			{
				// A press in the first 0.06 s of a slide is ignored rather than cancelling it.
				if (Sliding && _slideTimer > 0.06f)
					CancelSlide();
				else if (Sprinting && Grounded && HorizontalVelocity.magnitude > walkSpeed * 0.9f
				         && Time.time - _lastSlideStart > 0.18f)
					StartSlide();
				else if (!Sliding)
					_wantsCrouch = !_wantsCrouch;
			}

			bool sprint = !Frozen && GInput.Sprint && input.y > 0.3f && !aiming && !(SprintBlocked != null && SprintBlocked()) && !Sliding && !Winded && !Mantling;
			if (sprint && _wantsCrouch && !Sliding) _wantsCrouch = false; // sprinting overrides toggle crouch
			Sprinting = sprint && Grounded;

			UpdateStamina(dt);

			if (Mantling) { UpdateMantle(dt); return; }

			if (!Frozen && GInput.JumpPressed) _lastJumpPressTime = Time.time;

			// ---- Jumps: mantle > wall jump > ground/coyote jump ----
			bool canUseCoyote   = Time.time - _lastGroundedTime <= coyoteTime;
			bool bufferedPress  = Time.time - _lastJumpPressTime <= jumpBuffer;

			// Mantle wins over every other jump. While the coyote window is open the ledge must be
			// at least 0.62 m high, so low bumps fall through to a plain jump.
			if (bufferedPress && !Frozen && (canUseCoyote || !Grounded) && TryFindLedge(canUseCoyote ? 0.62f : 0.2f, out _ledge))
			{
				// Consuming the press stops the buffer from retriggering a jump or mantle the
				// frame the mantle ends.
				_lastJumpPressTime = -10;
				StartMantle();
				return;
			}
			if (bufferedPress && !Frozen)
			{
				if (WallRunning)
				{
					WallJump(_wallNormal, true);
					bufferedPress = false;
				}
				else if (!canUseCoyote && TryWallJump())
					bufferedPress = false;
			}
			if (bufferedPress && canUseCoyote)
			{
				if (_wantsCrouch && !Sliding && CanStand()) _wantsCrouch = false; // crouch-jump stands up when there is room
				// v = sqrt(2gh) is the take-off speed whose apex is exactly jumpHeight. With g =
				// 24 and h = 1.15 that is about 7.43 m/s.
				_velocity.y = Mathf.Sqrt(2f * gravity * jumpHeight);
				_lastJumpPressTime = -10;
				// Clearing the grounded time stops the still-open coyote window from granting a
				// second jump on the next frames.
				_lastGroundedTime = -10;
				if (Sliding)
				{
					Sliding = false; _wantsCrouch = false;
					_velocity += HorizontalVelocity.normalized * 1.2f; // slide-hop bonus
					SlideCancelled?.Invoke();
				}
				Grounded = false;
				Jumped?.Invoke();
				GameAudio.Play2D("jump", 0.35f, 0.04f, 1f);
			}

			// ---- Horizontal target ----
			Vector3 wishDir = transform.right * input.x + transform.forward * input.y;
			float targetSpeed = Sprinting ? sprintSpeed : walkSpeed;
			if (Crouching && !Sliding) targetSpeed = crouchSpeed;
			if (aiming) targetSpeed *= aimSpeedMultiplier;
			targetSpeed *= SpeedMultiplier;
			Vector3 wishVel = wishDir * targetSpeed;
			Vector3 hv = HorizontalVelocity;

			if (WallRunning)
			{
				UpdateWallRun(dt, input, ref hv);
			}
			else if (Sliding)
			{
				_slideTimer += dt;
				float spd = hv.magnitude;
				// Slide friction grows with slide time. At the start it removes 3.12 m/s per
				// second; after 1 s it removes 8.32 m/s per second.
				spd = Mathf.Max(0f, spd - slideFriction * dt * (0.6f + _slideTimer));
				Vector3 slideDir = hv.sqrMagnitude > 0.01f ? hv.normalized : transform.forward;
				// Subtle turn-in: slide is a momentum tool, not steerable like walking.
				slideDir = Vector3.RotateTowards(slideDir, wishDir.sqrMagnitude > 0.01f ? wishDir.normalized : slideDir, 0.9f * dt, 0f);
				hv = slideDir * spd;
				// Once the speed is spent or the ground is lost, the slide drops into a crouch.
				if (spd < slideMinSpeed || !Grounded) { Sliding = false; _wantsCrouch = true; }
			}
			else if (Grounded)
			{
				// With no input, braking scales with speed, floored at 2 m/s. At 7.6 m/s that is
				// 83.6 m/s²; below 2 m/s it is a fixed 22 m/s², so speed reaches zero instead of
				// creeping.
				float accel = wishDir.sqrMagnitude > 0.01f ? groundAcceleration : groundFriction * Mathf.Max(hv.magnitude, 2f);
				// Slide->sprint handoff: hold direction briefly before accepting sprint speed,
				// so the transition feels like it carries into the run instead of a hard clamp.
				if (_sprintCarry > 0 && wishDir.sqrMagnitude > 0.01f && hv.magnitude > wishVel.magnitude)
				{
					accel = 9f;
					_sprintCarry = Mathf.Max(0, _sprintCarry - dt * 12f);
				}
				else _sprintCarry = 0;
				hv = Vector3.MoveTowards(hv, wishVel, accel * dt);
			}
			else
			{
				// Air: brake friction is tiny; control is a capped-speed-gain steer.
				AirTime += dt;
				// Air drag bleeds only 1.2 m/s per second.
				float brake = Mathf.Max(hv.magnitude - 1.2f * dt, 0f);
				Vector3 steer = Vector3.MoveTowards(hv, wishVel, airAcceleration * dt);
				// While input is held, steering may turn the velocity but not slow it below the
				// braked speed.
				if (wishDir.sqrMagnitude > 0.01f && steer.magnitude < brake)
					steer = steer.normalized * brake;
				// Air control never pushes speed past the larger of the current speed and the move
				// target, so it can redirect but not accelerate beyond a run.
				if (steer.magnitude > Mathf.Max(hv.magnitude, targetSpeed))
					steer = steer.normalized * Mathf.Max(hv.magnitude, targetSpeed);
				hv = steer;
			}

			// ---- Vertical: grounded stick, wall-run fall curve, gravity ----
			if (Grounded && _velocity.y <= 0f) _velocity.y = -3f;
			else if (WallRunning) _velocity.y = Mathf.Max(_velocity.y - gravity * (_wallRunT < 0.25f ? 0.12f : 0.4f) * dt, -2.2f);
			else _velocity.y -= gravity * dt;

			_velocity = new Vector3(hv.x, _velocity.y, hv.z);
			// Fall speed is sampled before the move, because landing resets it.
			float fallSpeed = -_velocity.y;
			bool wasGrounded = Grounded;

			CollisionFlags flags = _cc.Move(_velocity * dt);
			Grounded = (flags & CollisionFlags.Below) != 0 || (_cc.isGrounded && _velocity.y <= 0);
			// Hitting a ceiling kills upward speed so the player doesn't stick to it.
			if ((flags & CollisionFlags.Above) != 0 && _velocity.y > 0) _velocity.y = 0;

			if (Grounded)
			{
				_lastGroundedTime = Time.time;
				_wallJumps = 0;
				_lastWallNormal = Vector3.zero;
				if (WallRunning) EndWallRun();
				if (!wasGrounded)
				{
					AirTime = 0;
					if (fallSpeed > 2.5f)
					{
						Landed?.Invoke(fallSpeed);
						// Volume scales with impact, for example 5 m/s gives 0.6, and it reaches
						// its 1.0 maximum from 10 m/s.
						GameAudio.Play2D(fallSpeed > 9f ? "land" : "step", Mathf.Clamp01(fallSpeed / 10f) * 0.8f + 0.2f, 0.04f, 1f);
					}
				}
			}

			// ---- Airborne parkour starters: mantle-in-air ledge grab, wall-run ----
			if (!Grounded && !Frozen)
			{
				if (!WallRunning) TryStartWallRun(input);
				else if (WallRunning && (flags & CollisionFlags.Sides) != 0 && input.y > 0.5f
				         && TryFindLedge(0.2f, out _ledge)) { EndWallRun(); StartMantle(); return; }
				if (!WallRunning && input.y > 0.5f && _velocity.y < 3f && AirTime > 0.05f
				    && (flags & CollisionFlags.Sides) != 0 && TryFindLedge(0.2f, out _ledge)) { StartMantle(); return; }
			}

			// ---- Crouch resolve (with stand clearance) ----
			bool targetCrouch = Sliding || _wantsCrouch;
			if (!targetCrouch && Crouching && !CanStand()) targetCrouch = true; // low ceiling keeps us down
			Crouching = targetCrouch;
			float targetHeight = Crouching ? crouchHeight : standHeight;
			_height = Mathf.Lerp(_height, targetHeight, Ease.Damp(14f, dt));
			ApplyHeight(_height);
			// 0 while standing, 1 when fully crouched; it follows the damped height, not the
			// target.
			CrouchAmount = Mathf.InverseLerp(standHeight, crouchHeight, _height);
			if (eyeRoot != null && ControlEyeHeight)
			{
				float eye = Mathf.Lerp(standEye, crouchEye, CrouchAmount);
				eyeRoot.localPosition = new Vector3(0f, eye, 0f);
			}

			// ---- Gait phase: stride speed blends walk -> sprint cadence ----
			float speed = HorizontalVelocity.magnitude;
			MoveAmount = Grounded && !Sliding ? speed / walkSpeed : 0f;
			if (Grounded && !Sliding && speed > 0.3f)
			{
				float stride = Mathf.Lerp(walkStride, sprintStride, Mathf.InverseLerp(walkSpeed, sprintSpeed, speed));
				if (Crouching) stride *= 0.75f;
				_prevPhase = StepPhase;
				// One stride length of travel advances the phase by 2π. Walking at 4.7 m/s with a
				// 2.9 m stride gives about 1.62 cycles/s, so about 3.2 footsteps/s.
				StepPhase += speed * dt / stride * Mathf.PI * 2f;
				// Footfall beat: fire once per half-cycle, at the plant.
				if (Mathf.Floor(_prevPhase / Mathf.PI) != Mathf.Floor(StepPhase / Mathf.PI))
				{
					Footstep?.Invoke();
					float vol = Crouching ? 0.18f : (Sprinting ? 0.5f : 0.32f);
					GameAudio.Play2D("step", vol, 0.08f, 1f);
				}
				// Subtracting 2000π (1000 whole cycles) keeps the phase's sine and its half-cycle
				// parity unchanged, so footstep timing and bob don't jump.
				if (StepPhase > Mathf.PI * 2000f) StepPhase -= Mathf.PI * 2000f; // keep floating point sane
			}

			// Feed shared globals for post FX / viewmodel sway.
			SketchGlobals.Speed = Mathf.MoveTowards(SketchGlobals.Speed, Sliding ? 1f : (Sprinting ? 0.55f : 0f), dt * 3f);
		}

		// ---- Sprint stamina (winded: sprint blocked until recovered) ----

		void UpdateStamina(float dt)
		{
			if (_wasSliding && !Sliding) _lastSlideEnd = Time.time;
			_wasSliding = Sliding;
			bool moving = HorizontalVelocity.sqrMagnitude > 1f;
			// Slide is a burst tool, not endurance work: no drain while sliding.
			if ((Sprinting && moving) && !Sliding && Time.time - _lastSlideEnd > 0.5f)
			{
				_lastSprintTime = Time.time;
				// With sprintEndurance = 11, a full bar empties after 11 s of sprinting. The
				// Max(1) floor caps the drain at one full bar per second.
				Stamina = Mathf.Max(0f, Stamina - dt / Mathf.Max(1f, sprintEndurance));
				if (Stamina <= 0f && !Winded)
				{
					Winded = true; Sprinting = false;
					GameAudio.Play2D("hurt", 0.22f, 0.05f, 1.5f);
				}
			}
			else if (!Sliding && Time.time - _lastSprintTime > staminaRegenDelay)
				Stamina = Mathf.Min(1f, Stamina + dt * staminaRegen * (Crouching ? 1.25f : 1f));
			// Recovery needs 35% stamina, not just above zero, so the player cannot flicker
			// between winded and sprinting.
			if (Winded && Stamina >= 0.35f)
				Winded = false;
		}

		public void RestoreStamina() { Stamina = 1f; Winded = false; }

		// ---- Parkour ----

		/// <summary>Does a capsule of the given feet height fit at this position?</summary>
		bool Capsule(Vector3 feet, float height)
		{
			float r = _cc.radius * 0.92f;
			// The radius shrinks to 92% and the capsule starts 0.04 m up so floor contact doesn't
			// count as blocked. The top end stays at least r + 0.05 up, so a height under 2r still
			// yields a valid segment.
			return !Physics.CheckCapsule(feet + Vector3.up * (r + 0.04f), feet + Vector3.up * Mathf.Max(r + 0.05f, height - r), r, Layers.WorldMask, QueryTriggerInteraction.Ignore);
		}

		bool TryFindLedge(float minHeight, out Ledge ledge)
		{
			ledge = default;
			Vector3 fwd = transform.forward;
			Vector3 hv = HorizontalVelocity;
			// Only grab facets we're actually heading into / near. Using look-forward here
			// kept re-acquiring behind-the-head facets mid-mantle, making the player snap back.
			if (hv.sqrMagnitude > 4f && Vector3.Dot(hv.normalized, fwd) < 0.3f) return false;
			Vector3 pos = transform.position;
			float reach = _cc.radius + 0.6f;
			RaycastHit wall = default; bool found = false;
			float[] heights = { 0.45f, 0.9f, 1.35f };
			foreach (float h in heights)
			{
				if (Physics.SphereCast(pos + Vector3.up * h, 0.18f, fwd, out wall, reach, Layers.WorldMask, QueryTriggerInteraction.Ignore)
				    && Vector3.Dot(wall.normal, -fwd) > 0.55f && Mathf.Abs(wall.normal.y) < 0.4f)
				{ found = true; break; }
			}
			if (!found) return false;

			Vector3 towardTop = -new Vector3(wall.normal.x, 0f, wall.normal.z).normalized;
			// Cast down from above the highest mantle reach, 0.32 m past the wall face, to find
			// the top surface.
			Vector3 onTop = new Vector3(wall.point.x, pos.y + maxMantleHeight + 0.35f, wall.point.z) + towardTop * 0.32f;
			if (!Physics.SphereCast(onTop, 0.12f, Vector3.down, out RaycastHit hit, maxMantleHeight + 0.35f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
				return false;
			float rise = hit.point.y - pos.y;
			// Facets steeper than a real lip (>35deg) aren't treated as ledge tops; you can't
			// stand on them and the follow-through would dead-end inside the corner.
			if (rise < minHeight || rise > maxMantleHeight || Vector3.Angle(hit.normal, Vector3.up) > 35f)
				return false;

			Vector3 top = new Vector3(hit.point.x, hit.point.y + 0.03f, hit.point.z) + towardTop * 0.12f;
			bool fullFit = Capsule(top, standHeight);
			// If only a crouch fits on top, the mantle still succeeds and ends crouched.
			if (!fullFit && !Capsule(top, crouchHeight)) return false;
			ledge.start = pos;
			ledge.top = top;
			ledge.land = top;
			ledge.height = rise;
			ledge.crouch = !fullFit;
			// Vault: low obstacle (<=1.3m) with standing clearance on the far side -> hop over.
			if (rise <= 1.3f && fullFit)
			{
				// The far side is sampled about every 0.25 m from 0.35 m. The first sample with no
				// floor ends the search, and the result stays a mantle.
				for (float d = 0.35f; d <= 1.1f; d += 0.25f)
				{
					if (!Physics.Raycast(top + towardTop * d + Vector3.up * 0.3f, Vector3.down, out RaycastHit far, 3.2f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) break;
					// A drop of more than 0.35 m below the top marks the far side of the obstacle.
					if (far.point.y < hit.point.y - 0.35f)
					{
						Vector3 landPos = far.point + towardTop * 0.55f + Vector3.up * 0.03f;
						// A landing needs standing clearance and floor within 0.5 m below the
						// point.
						if (!Capsule(landPos, standHeight) || !Physics.Raycast(landPos + Vector3.up * 0.3f, Vector3.down, 0.8f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) break;
						ledge.vault = true;
						ledge.land = landPos;
						break;
					}
				}
			}
			return true;
		}

		void StartMantle()
		{
			if (Sliding) { Sliding = false; _wantsCrouch = false; }
			if (WallRunning) EndWallRun();
			Mantling = true;
			Vaulting = _ledge.vault;
			Sprinting = false;
			_mantleT = 0;
			_mantleFwd = _ledge.land - _ledge.start;
			_mantleFwd.y = 0;
			// Land directly above start gives no horizontal direction, so look-forward is used
			// instead.
			_mantleFwd = _mantleFwd.sqrMagnitude > 0.0001f ? _mantleFwd.normalized : transform.forward;
			_mantleCarry = Mathf.Max(HorizontalVelocity.magnitude, Vaulting ? 5.5f : 2.2f);
			// Example: a 1.3 m mantle gives InverseLerp 0.5, which is 0.48 s. A vault is capped at
			// 1.3 m, so its time stays between 0.36 and 0.48 s.
			_mantleLen = Vaulting
				? Mathf.Lerp(0.36f, 0.48f, _ledge.height / 1.3f)
				: Mathf.Lerp(0.34f, 0.62f, Mathf.InverseLerp(0.6f, maxMantleHeight, _ledge.height));
			if (_ledge.crouch) _wantsCrouch = true;
			// Position is driven directly during the mantle, so stored velocity would only leak
			// out afterwards.
			_velocity = Vector3.zero;
			MantleStarted?.Invoke(_ledge.height);
			GameAudio.Play2D(Vaulting ? "swing" : "land", Vaulting ? 0.35f : 0.3f, 0.06f, Vaulting ? 1.1f : 1.4f);
		}

		/// <summary>
		/// Mantle: rise vertically along the facet so the capsule stays clear of the wall
		/// (a diagonal pull-up clips the corner and stalls), then forward onto the ledge top.
		/// Vault: carry the run arc over the obstacle. Completes with real forward carry.
		/// </summary>
		void UpdateMantle(float dt)
		{
			_mantleT += dt / _mantleLen;
			float t = Mathf.Clamp01(_mantleT);
			Vector3 s = _ledge.start, top = _ledge.top, land = _ledge.land;
			Vector3 p;
			if (!Vaulting)
			{
				// Up along the wall facet, with a final CLEARING bump at the seam so the feet
				// clear the ledge lip instead of scraping it and stalling for half a second.
				float up = Ease.OutCubic(Mathf.Clamp01(t / 0.62f));
				float fwd = Ease.InOut(Mathf.Clamp01((t - 0.45f) / 0.55f));
				p = new Vector3(Mathf.Lerp(s.x, top.x, fwd), Mathf.Lerp(s.y, top.y + 0.04f, up), Mathf.Lerp(s.z, top.z, fwd));
			}
			else
			{
				Vector3 g = Vector3.Lerp(s, land, Ease.InOut(t));
				float apex = top.y + 0.18f;
				float arc = 4f * t * (1f - t);
				// Height interpolates with progress (smooth speed up and down, no scrape at
				// either end from a sine offset on top of a steady horizontal pace).
				float baseY = Mathf.Lerp(s.y, land.y, t * t);
				// 4t(1-t) peaks at 1 at mid-vault. Max keeps the path from dipping below the
				// baseline.
				p = new Vector3(g.x, Mathf.Max(baseY, Mathf.Lerp(baseY, apex, arc * 1.05f)), g.z);
			}
			// The controller is disabled so the direct position write is not overridden by the
			// CharacterController.
			_cc.enabled = false;
			transform.position = p;
			_cc.enabled = true;
			CrouchAmount = Mathf.MoveTowards(CrouchAmount, Vaulting ? 0.35f : 0.5f * Mathf.Sin(t * Mathf.PI), dt * 4f);
			if (eyeRoot != null && ControlEyeHeight)
				eyeRoot.localPosition = new Vector3(0f, Mathf.Lerp(standEye, crouchEye, CrouchAmount), 0f);
			if (t >= 1f)
			{
				Mantling = false;
				Vaulting = false;
				Grounded = true;
				_lastGroundedTime = Time.time;
				// A mantle exits with 60% of the carry speed, a vault with all of it.
				_velocity = _mantleFwd * _mantleCarry * (_ledge.vault ? 1f : 0.6f);
				GameAudio.Play2D("step", 0.45f, 0.08f, 1f);
			}
		}

		// ---- Wall running ----

		bool SideWall(int side, out RaycastHit hit)
		{
			Vector3 dir = transform.right * side;
			return Physics.SphereCast(transform.position + Vector3.up * 1f, 0.2f, dir, out hit,
				_cc.radius + (WallRunning ? 0.5f : 0.65f), Layers.WorldMask, QueryTriggerInteraction.Ignore)
				&& Mathf.Abs(hit.normal.y) < 0.3f;
		}

		void TryStartWallRun(Vector2 input)
		{
			Vector3 hv = HorizontalVelocity;
			// A wall run only starts from a forward-held, airborne run of at least 4.6 m/s that is
			// not falling faster than 7 m/s.
			if (input.y < 0.5f || hv.magnitude < 4.6f || AirTime < 0.06f || _velocity.y < -7f) return;
			for (int side = -1; side <= 1; side += 2)
			{
				if (!SideWall(side, out RaycastHit h)) continue;
				var wallN = new Vector3(h.normal.x, 0f, h.normal.z).normalized;
				// A dot above 0.55 means heading too far into or away from the wall to run along
				// it.
				if (Mathf.Abs(Vector3.Dot(hv.normalized, wallN)) > 0.55f) continue; // not parallel enough
				// Don't immediately re-run the same wall (classic wall-jump ping-pong).
				if (_lastWallNormal != Vector3.zero && Vector3.Dot(wallN, _lastWallNormal) > 0.85f
				    && Time.time - _lastWallJumpTime < 0.6f) continue;
				WallRunSide = side;
				_wallNormal = wallN;
				_wallRunT = 0;
				_velocity.y = Mathf.Max(_velocity.y, 2.2f);
				GameAudio.Play2D("step", 0.4f, 0.1f, 0.9f);
				return;
			}
		}

		void UpdateWallRun(float dt, Vector2 input, ref Vector3 hv)
		{
			_wallRunT += dt;
			if (!SideWall(WallRunSide, out RaycastHit h) || _wallRunT > wallRunTime || input.y < 0.2f || GInput.CrouchPressed)
			{
				EndWallRun();
				return;
			}
			_wallNormal = new Vector3(h.normal.x, 0f, h.normal.z).normalized;
			Vector3 along = Vector3.Cross(_wallNormal, Vector3.up);
			// The run direction is taken along the current velocity, so either travel direction
			// works.
			if (Vector3.Dot(along, hv) < 0f) along = -along;
			float spd = Mathf.Max(hv.magnitude, sprintSpeed * 0.95f); // never slower than a sprint
			hv = along * spd - _wallNormal * 1.2f; // slight stickiness into the wall
			_wallStepT += dt;
			if (_wallStepT > 0.24f) { _wallStepT = 0; Footstep?.Invoke(); GameAudio.Play2D("step", 0.35f, 0.08f, 1.1f); }
			StepPhase += spd * dt / sprintStride * Mathf.PI * 2f;
		}

		void EndWallRun()
		{
			if (!WallRunning) return;
			_lastWallNormal = _wallNormal;
			WallRunSide = 0;
		}

		/// <summary>Jump off an adjacent wall while airborne (up to 4 in a row, no ground needed).</summary>
		bool TryWallJump()
		{
			// At most 4 wall jumps per airtime with 0.2 s between them. Landing resets the count.
			if (_wallJumps >= 4 || Time.time - _lastWallJumpTime < 0.2f) return false;
			Vector3 center = transform.position + Vector3.up * 0.9f;
			RaycastHit best = default; bool found = false;
			for (int i = 0; i < 8; i++)
			{
				// Eight probes 45° apart; the nearest qualifying wall wins.
				Vector3 dir = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
				if (Physics.SphereCast(center, 0.2f, dir, out RaycastHit h, _cc.radius + 0.4f, Layers.WorldMask, QueryTriggerInteraction.Ignore)
				    && Mathf.Abs(h.normal.y) < 0.3f && (!found || h.distance < best.distance))
				{ best = h; found = true; }
			}
			if (!found) return false;
			Vector3 wallN = new Vector3(best.normal.x, 0f, best.normal.z).normalized;
			// The wall last jumped from or run on is refused until the player lands. A jump off an
			// active wall run skips this check.
			if (_lastWallNormal != Vector3.zero && Vector3.Dot(wallN, _lastWallNormal) > 0.85f) return false;
			WallJump(wallN, false);
			return true;
		}

		void WallJump(Vector3 normal, bool fromRun)
		{
			Vector3 current = HorizontalVelocity;
			// The velocity along the wall is kept, scaled, while the push-off comes from the
			// normal.
			Vector3 tangent = current - Vector3.Dot(current, normal) * normal;
			Vector3 hv = normal * (fromRun ? 5.5f : 6.2f) + tangent * (fromRun ? 0.95f : 0.7f);
			_velocity = new Vector3(hv.x, Mathf.Sqrt(2f * gravity * (jumpHeight * 0.95f)), hv.z);
			_lastWallNormal = normal;
			_lastWallJumpTime = Time.time;
			_wallJumps++;
			_lastJumpPressTime = -10;
			if (WallRunning) WallRunSide = 0;
			WallJumped?.Invoke();
			Jumped?.Invoke();
			GameAudio.Play2D("jump", 0.4f, 0.05f, 1.15f);
			GameAudio.Play2D("step", 0.4f, 0.1f, 0.9f);
		}

		// ---- Slide ----

		void CancelSlide()
		{
			Sliding = false;
			_wantsCrouch = !CanStand(); // stay crouched under a low ceiling
			_sprintCarry = HorizontalVelocity.magnitude;
			SlideCancelled?.Invoke();
			GameAudio.Play2D("swing", 0.3f, 0.08f, 1.25f);
		}

		void StartSlide()
		{
			Sliding = true;
			_slideTimer = 0;
			_lastSlideStart = Time.time;
			_wantsCrouch = true; // keep the low clipping stance for the whole slide
			// Preserve momentum along velocity direction, at no less than the boost speed.
			Vector3 hv = HorizontalVelocity;
			Vector3 dir = hv.sqrMagnitude > 0.01f ? hv.normalized : transform.forward;
			float spd = Mathf.Max(hv.magnitude, slideBoost);
			_velocity = new Vector3(dir.x * spd, _velocity.y, dir.z * spd);
			SlideStarted?.Invoke();
			GameAudio.Play2D("slide", 0.55f, 0.04f, 1f);
		}

		/// <summary>Upward-only probe from crouch height to standHeight; false if ceiling in the way.</summary>
		bool CanStand()
		{
			float r = _cc.radius * 0.95f;
			// The sphere sweeps from just above the feet until its top reaches standHeight.
			return !Physics.SphereCast(transform.position + Vector3.up * (r + 0.05f), r, Vector3.up,
				out _, standHeight - r * 2f - 0.05f, Layers.WorldMask, QueryTriggerInteraction.Ignore);
		}

		void ApplyHeight(float h)
		{
			_cc.height = h;
			// With the center at half height, the feet stay at the transform origin while the
			// height changes.
			_cc.center = new Vector3(0f, h * 0.5f, 0f);
		}

		/// <summary>Moves to a world position with the given yaw and resets motion state.</summary>
		public void Teleport(Vector3 position, float yaw)
		{
			_cc.enabled = false;
			transform.position = position;
			transform.rotation = Quaternion.Euler(0f, yaw, 0f);
			_cc.enabled = true;
			_velocity = Vector3.zero;
			Mantling = Vaulting = false;
			WallRunSide = 0;
			_wallJumps = 0;
			RestoreStamina();
		}

		/// <summary>External impulse (rocket jumps, etc.).</summary>
		public void AddImpulse(Vector3 impulse) => _velocity += impulse;
	}
}
