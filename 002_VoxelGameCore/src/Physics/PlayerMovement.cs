using System;
using System.Numerics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Physics;

/// <summary>Tunables for the player body. All speeds in blocks per second.</summary>
public sealed class PlayerMovementSettings
{
    public float WalkSpeed { get; init; } = 4.3f;
    public float SprintSpeed { get; init; } = 6.5f;
    public float Acceleration { get; init; } = 40f;

    /// <summary>Apex of a grounded jump, in blocks.</summary>
    public float JumpHeight { get; init; } = 1.25f;

    public float Gravity { get; init; } = -28f;
    public float MaxFallSpeed { get; init; } = 50f;

    public float Width { get; init; } = 0.6f;
    public float Height { get; init; } = 1.8f;

    /// <summary>Eye height above the feet.</summary>
    public float EyeHeight { get; init; } = 1.6f;

    /// <summary>Flight speeds.</summary>
    public float FlySpeed { get; init; } = 11f;
    public float FlySprintSpeed { get; init; } = 22f;
    public float FlyVerticalSpeed { get; init; } = 8f;
    public float FlyAcceleration { get; init; } = 60f;

    /// <summary>Highest ledge a grounded body walks up or down without jumping, in blocks.</summary>
    public float StepHeight { get; init; } = 0.55f;

    /// <summary>Share of the walk/sprint speed available while swimming.</summary>
    public float SwimSpeedFactor { get; init; } = 0.5f;

    public float SwimUpSpeed { get; init; } = 2f;
    public float SinkSpeed { get; init; } = 1f;
    public float SwimAcceleration { get; init; } = 40f;

    /// <summary>
    /// One shared instance. The init-only setters keep any caller from changing it after
    /// construction.
    /// </summary>
    public static PlayerMovementSettings Default { get; } = new();
}

/// <summary>What the player asked for this tick.</summary>
public readonly struct PlayerInput
{
    public PlayerInput(float moveX, float moveZ, float yawDegrees, bool jump, bool sprint,
        bool descend = false, bool toggleFly = false)
    {
        MoveX = moveX;
        MoveZ = moveZ;
        YawDegrees = yawDegrees;
        Jump = jump;
        Sprint = sprint;
        Descend = descend;
        ToggleFly = toggleFly;
    }

    /// <summary>Strafe, -1 (left) to 1 (right).</summary>
    public float MoveX { get; }

    /// <summary>Forward/back, -1 (back) to 1 (forward).</summary>
    public float MoveZ { get; }

    /// <summary>View yaw in degrees. Movement is relative to where the player looks.</summary>
    public float YawDegrees { get; }

    public bool Jump { get; }
    public bool Sprint { get; }

    /// <summary>Fly down.</summary>
    public bool Descend { get; }

    /// <summary>Flip flight this tick; only honoured when the player may fly.</summary>
    public bool ToggleFly { get; }
}

/// <summary>Complete dynamic state of one player body.</summary>
public readonly struct PlayerState
{
    public PlayerState(Vector3 position, Vector3 velocity, bool isGrounded, bool isFlying = false)
    {
        Position = position;
        Velocity = velocity;
        IsGrounded = isGrounded;
        IsFlying = isFlying;
    }

    /// <summary>Feet position.</summary>
    public Vector3 Position { get; }

    public Vector3 Velocity { get; }
    public bool IsGrounded { get; }

    /// <summary>True while fly mode is active.</summary>
    public bool IsFlying { get; }

    /// <summary>
    /// Zero velocity, not grounded and not flying. The first step falls until a blocked downward
    /// move sets IsGrounded.
    /// </summary>
    public static PlayerState At(Vector3 position) => new(position, Vector3.Zero, false);

    /// <summary>
    /// Ignores vertical speed.
    /// </summary>
    public float HorizontalSpeed => new Vector2(Velocity.X, Velocity.Z).Length();
}

/// <summary>
/// Shared walk/sprint/jump/swim/fly body integration. Pure: one state in, one state
/// out, no clock and no I/O.
/// </summary>
public static class PlayerMovement
{
    public static PlayerState Step(
        PlayerState state,
        PlayerInput input,
        float deltaTime,
        IShapeGrid collision,
        PlayerMovementSettings settings,
        bool canFly = false)
    {
        if (collision is null)
        {
            throw new ArgumentNullException(nameof(collision));
        }

        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // A sticky toggle: only a *pressed* toggle while allowed changes the mode.
        if (canFly && state.IsFlying != input.ToggleFly)
        {
            // Flight wins over water: while it holds, the swim path never runs. With canFly false
            // a flying state is dropped, because the walk and swim paths always return IsFlying
            // false.
            return StepFlying(state, input, deltaTime, collision, settings);
        }

        if (IsInWater(state.Position, collision, settings))
        {
            return StepSwimming(state, input, deltaTime, collision, settings);
        }

        Vector3 velocity = state.Velocity;

        Vector2 horizontal = UpdateHorizontalVelocity(
            new Vector2(velocity.X, velocity.Z), input, deltaTime, settings);
        velocity.X = horizontal.X;
        velocity.Z = horizontal.Y;

        // Jump sets the vertical velocity directly; with no cooldown, holding the key
        // bunny-hops.
        float vertical = state.IsGrounded && input.Jump
            ? (float)Math.Sqrt(2d * settings.JumpHeight * -settings.Gravity)
            : velocity.Y;
        // Jump speed is sqrt(2 · JumpHeight · -Gravity): 1.25 and -28 give sqrt(70) ≈ 8.37
        // blocks/s. Gravity must be negative or the root is NaN. The result is then clamped at
        // -MaxFallSpeed.
        float fallVelocity = Math.Max(vertical + (settings.Gravity * deltaTime), -settings.MaxFallSpeed);
        velocity.Y = fallVelocity;

        Aabb box = GetBounds(state.Position, settings);
        // box keeps the start pose so step-up can retry from it. Only movedBox follows the
        // resolved motion.
        Aabb movedBox = box;

        // The vertical move averages the velocity before and after gravity (trapezoid rule).
        Vector3 motion = new(
            velocity.X * deltaTime,
            ((vertical + fallVelocity) * 0.5f) * deltaTime,
            velocity.Z * deltaTime);

        // Example of the averaged vertical move: a jump at 8.37 with a deltaTime of 0.05 ends the
        // tick at 6.97, so the body rises (8.37 + 6.97) / 2 · 0.05 ≈ 0.38.
        Vector3 moved = VoxelCollision.Move(ref movedBox, motion, collision, out CollisionAxes blocked);

        // Step-up: when grounded horizontal motion is obstructed, retry the move from a
        // pose raised by the step height and keep it if it gets further.
        if (state.IsGrounded && settings.StepHeight > 0f
            && (blocked & (CollisionAxes.X | CollisionAxes.Z)) != 0 && motion.Y <= 0f)
        {
            // The raised path must gain more than this in squared horizontal distance. On a tie
            // the plain move is kept.
            const float stepEpsilon = 1e-6f;

            Aabb raised = box;
            // Under a low ceiling rise.Y can fall short of StepHeight. The settle below uses the
            // rise actually gained.
            Vector3 rise = VoxelCollision.Move(ref raised, new Vector3(0f, settings.StepHeight, 0f), collision, out _);
            Vector3 advance = VoxelCollision.Move(ref raised, new Vector3(motion.X, 0f, motion.Z), collision, out CollisionAxes levelBlocked);
            // Settle asks for the rise plus the original drop. From 0 with rise 0.55 and motion.Y
            // -0.07, a 0.5-high ledge stops it after -0.05, for a net +0.5. A full block never
            // qualifies, because 0.55 does not clear it and the advance gains nothing.
            Vector3 settle = VoxelCollision.Move(ref raised, new Vector3(0f, motion.Y - rise.Y, 0f), collision, out _);

            if ((advance.X * advance.X) + (advance.Z * advance.Z)
                > (moved.X * moved.X) + (moved.Z * moved.Z) + stepEpsilon)
            {
                movedBox = raised;
                moved = new Vector3(advance.X, rise.Y + settle.Y, advance.Z);
                // Marking Y as blocked zeroes vertical speed after the step and keeps step-down
                // from also running.
                blocked = levelBlocked | CollisionAxes.Y;
            }
        }

        // Step-down: a grounded body walking off a small ledge follows it down.
        if (state.IsGrounded && settings.StepHeight > 0f
            && (blocked & CollisionAxes.Y) == 0 && motion.Y <= 0f)
        {
            // Probes down by StepHeight from the resolved pose. The probe is kept only if it
            // strikes something, so a drop deeper than StepHeight is left to ordinary falling.
            Aabb dropped = movedBox;
            Vector3 drop = VoxelCollision.Move(
                ref dropped,
                new Vector3(0f, -settings.StepHeight, 0f),
                collision,
                out CollisionAxes dropBlocked);

            if ((dropBlocked & CollisionAxes.Y) != 0)
            {
                movedBox = dropped;
                moved.Y += drop.Y;
                blocked |= CollisionAxes.Y;
            }
        }

        // Walking always adds gravity, so a resting body still has a small negative motion.Y
        // (-0.035 at a deltaTime of 0.05) and stays grounded. Zero motion.Y never counts as
        // grounded.
        bool onGround = (blocked & CollisionAxes.Y) != 0 && motion.Y < 0f;

        if ((blocked & CollisionAxes.Y) != 0)
        {
            velocity.Y = 0f;
        }

        if ((blocked & CollisionAxes.X) != 0)
        {
            velocity.X = 0f;
        }

        if ((blocked & CollisionAxes.Z) != 0)
        {
            velocity.Z = 0f;
        }

        // This path always returns IsFlying false.
        return new PlayerState(state.Position + moved, velocity, onGround);
    }

    /// <summary>
    /// Free flight: the horizontal heading follows yaw like walking, and the vertical
    /// axis is commanded directly rather than integrating gravity. Landing while
    /// descending ends flight.
    /// </summary>
    private static PlayerState StepFlying(
        PlayerState state,
        PlayerInput input,
        float deltaTime,
        IShapeGrid collision,
        PlayerMovementSettings settings)
    {
        Vector2 horizontal = WantedHorizontal(
            input, input.Sprint ? settings.FlySprintSpeed : settings.FlySpeed);

        // Jump and Descend cancel when both are held.
        float wantedVertical = ((input.Jump ? 1f : 0f) - (input.Descend ? 1f : 0f))
            * settings.FlyVerticalSpeed;

        Vector3 current = state.Velocity;
        // A single 3D step shares one acceleration budget across all axes: 60 at a deltaTime of
        // 0.05 changes the velocity vector by at most 3 blocks/s per tick.
        Vector3 velocity = MoveTowards(
            current,
            new Vector3(horizontal.X, wantedVertical, horizontal.Y),
            settings.FlyAcceleration * deltaTime);

        Aabb box = GetBounds(state.Position, settings);
        Vector3 motion = velocity * deltaTime;
        Vector3 moved = VoxelCollision.Move(ref box, motion, collision, out CollisionAxes blocked);

        // Landing check uses the commanded motion: a flyer pressing into the ground
        // is grounded.
        bool onGround = (blocked & CollisionAxes.Y) != 0 && motion.Y < 0f;

        if ((blocked & CollisionAxes.Y) != 0)
        {
            velocity.Y = 0f;
        }

        if ((blocked & CollisionAxes.X) != 0)
        {
            velocity.X = 0f;
        }

        if ((blocked & CollisionAxes.Z) != 0)
        {
            velocity.Z = 0f;
        }

        // Once landed, IsFlying is false. Next tick an unpressed toggle no longer differs from it,
        // so the walk path takes over.
        return new PlayerState(state.Position + moved, velocity, onGround, isFlying: !onGround);
    }

    /// <summary>True when the centre of the player's body is in a water cell.</summary>
    /// <remarks>Only the body centre is sampled, not the whole AABB.</remarks>
    public static bool IsInWater(Vector3 feet, IShapeGrid world, PlayerMovementSettings settings)
    {
        if (world is null)
        {
            throw new ArgumentNullException(nameof(world));
        }

        // Samples Height / 2 above the feet, which is 0.9 with the defaults.
        return world.HoldsWater(VoxelMath.WorldToBlock(
            feet + new Vector3(0f, settings.Height * 0.5f, 0f)));
    }

    private static PlayerState StepSwimming(
        PlayerState state,
        PlayerInput input,
        float deltaTime,
        IShapeGrid collision,
        PlayerMovementSettings settings)
    {
        bool wantsUp = input.Jump;

        // Swim speed keeps the walk/sprint input distinction so sprinting under
        // water still reads as fast; the factor only scales the absolute speed.
        float swimSpeed = (input.Sprint ? settings.SprintSpeed : settings.WalkSpeed) * settings.SwimSpeedFactor;
        // With the defaults this gives 2.15 walking and 3.25 sprinting.
        Vector2 wantedHorizontal = WantedHorizontal(input, swimSpeed);
        // Horizontal change uses the walking Acceleration. Only the vertical axis uses
        // SwimAcceleration.
        Vector2 horizontal = MoveTowards(
            new Vector2(state.Velocity.X, state.Velocity.Z), wantedHorizontal, settings.Acceleration * deltaTime);

        // Idle in water sinks slowly so it never floats; pressing jump rises.
        float wantedVertical = wantsUp ? settings.SwimUpSpeed : -settings.SinkSpeed;
        // From rest, the -1 sink target is reached in one step whenever SwimAcceleration ·
        // deltaTime >= 1.
        float vertical = MoveTowards(state.Velocity.Y, wantedVertical, settings.SwimAcceleration * deltaTime);

        Vector3 velocity = new(horizontal.X, vertical, horizontal.Y);

        Aabb box = GetBounds(state.Position, settings);
        Vector3 motion = velocity * deltaTime;
        Vector3 moved = VoxelCollision.Move(ref box, motion, collision, out CollisionAxes blocked);

        bool onGround = (blocked & CollisionAxes.Y) != 0 && motion.Y < 0f;

        if ((blocked & CollisionAxes.Y) != 0)
        {
            velocity.Y = 0f;
        }

        if ((blocked & CollisionAxes.X) != 0)
        {
            velocity.X = 0f;
        }

        if ((blocked & CollisionAxes.Z) != 0)
        {
            velocity.Z = 0f;
        }

        // Jumping against a wall with the eyes above the water gives a full jump, so
        // the player can climb out onto a ledge.
        bool wasObstructed = (blocked & (CollisionAxes.X | CollisionAxes.Z)) != 0;
        // The eye test uses the post-move position. The jump overrides vertical speed even when Y
        // was just blocked.
        if (input.Jump && wasObstructed
            && !collision.HoldsWater(VoxelMath.WorldToBlock(GetEyePosition(state.Position + moved, settings))))
        {
            velocity.Y = (float)Math.Sqrt(2d * settings.JumpHeight * -settings.Gravity);
        }

        return new PlayerState(state.Position + moved, velocity, onGround);
    }

    private static float MoveTowards(float current, float target, float maxDelta)
    {
        float delta = target - current;

        // Snaps to the target once within maxDelta, so it never passes the target.
        return MathF.Abs(delta) <= maxDelta ? target : current + (MathF.Sign(delta) * maxDelta);
    }

    public static Aabb GetBounds(Vector3 feet, PlayerMovementSettings settings)
    {
        return Aabb.FromFeet(feet, settings.Width, settings.Height);
    }

    public static Vector3 GetEyePosition(Vector3 feet, PlayerMovementSettings settings)
    {
        return feet + new Vector3(0f, settings.EyeHeight, 0f);
    }

    private static Vector2 UpdateHorizontalVelocity(
        Vector2 velocity, PlayerInput input, float deltaTime, PlayerMovementSettings settings)
    {
        Vector2 desired = WantedHorizontal(input, input.Sprint ? settings.SprintSpeed : settings.WalkSpeed);

        return MoveTowards(velocity, desired, settings.Acceleration * deltaTime);
    }

    /// <summary>
    /// The wanted horizontal velocity from the input heading and a caller-chosen
    /// speed: walking/sprinting and flying want it at walk/sprint/fly-cruise speed,
    /// swimming at a fraction of that speed.
    /// </summary>
    private static Vector2 WantedHorizontal(PlayerInput input, float speed)
    {
        // Strafe/forward are a digital 1 per key; a diagonal would otherwise be
        // 40% faster than straight forward. Clamp before building the frame.
        Vector2 wish = new(input.MoveX, input.MoveZ);
        if (wish.LengthSquared() > 1f)
        {
            wish = Vector2.Normalize(wish);
        }

        // Yaw zero faces +Z; positive yaw turns toward +X.
        double yawRad = input.YawDegrees * (Math.PI / 180.0);
        // Yaw 90 gives forward (1, 0), which is +X.
        Vector2 forward = new((float)Math.Sin(yawRad), (float)Math.Cos(yawRad));
        // Right is forward turned a quarter clockwise: yaw 0 gives forward (0, 1) and right (1,
        // 0).
        Vector2 right = new(forward.Y, -forward.X);

        // Result X maps to world X and result Y maps to world Z.
        return ((forward * wish.Y) + (right * wish.X)) * speed;
    }

    private static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDelta)
    {
        Vector2 delta = target - current;
        float distance = delta.Length();

        // The zero test means the division below never divides by zero.
        return distance <= maxDelta || distance == 0f ? target : current + (delta / distance * maxDelta);
    }

    private static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
    {
        Vector3 delta = target - current;
        float distance = delta.Length();

        return distance <= maxDelta || distance == 0f ? target : current + (delta / distance * maxDelta);
    }
}
