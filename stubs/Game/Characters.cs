// Stand-in for the game's characters and the local player: only the members that the plug-in calls, reads by
// reflection or patches. Each frame the player turns the held keys into controls, SetControls then
// UpdateWalking, which asks CheckRun and the speed factors, as the game does.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public float m_speed = 7f;
    public float m_runSpeed = 10f;
    public float m_walkSpeed = 2f;
    public bool m_monster;
    /// <summary>Ground state that the host sets.</summary>
    public bool m_onGround = true;
    public Vector3 m_groundNormal = Vector3.up;
    protected bool m_run;
    protected bool m_walk;
    protected Vector3 m_moveDir;
    protected Vector3 m_currentVel;
    protected bool m_running;
    protected bool m_walking;
    protected readonly SEMan m_seman = new SEMan();

    public static List<Character> GetAllCharacters() { return s_characters; }

    protected virtual void Awake() { s_characters.Add(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public bool IsMonsterFaction() { return m_monster; }
    public bool IsDead() { return false; }
    public bool IsAttached() { return false; }
    public bool IsSwimming() { return false; }
    public bool IsFlying() { return false; }
    public bool IsOnGround() { return m_onGround; }
    public Vector3 GetLastGroundNormal() { return m_groundNormal; }
    public SEMan GetSEMan() { return m_seman; }
    public Vector3 GetMoveDir() { return m_moveDir; }
    public Vector3 GetVelocity() { return m_currentVel; }
    public bool IsRunning() { return m_running; }
    public bool IsWalking() { return m_walking; }

    protected virtual bool CheckRun(Vector3 moveDir, float dt) { return true; }
    protected virtual float GetJogSpeedFactor() { return 1f; }
    protected virtual float GetRunSpeedFactor() { return 1f; }

    /// <summary>Walks when m_walk is set, runs when m_run is set and CheckRun allows it, else jogs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        bool moving = m_moveDir.sqrMagnitude > 0f;
        m_walking = m_walk && moving;
        m_running = m_run && !m_walk && moving && CheckRun(m_moveDir, dt);
        float speed = m_walking ? m_walkSpeed : m_running ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();
        m_currentVel = m_moveDir * speed;
        transform.position += m_currentVel * dt;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public float m_maxStamina = 50f;
    public float m_stamina = 50f;
    public float m_staminaRegen = 1.5f;
    public float m_runStaminaDrain = 10f;

    /// <summary>W/S forward and back, A/D sideways, left shift runs, left control walks.</summary>
    private void Update()
    {
        Vector3 input = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) input.z += 1f;
        if (Input.GetKey(KeyCode.S)) input.z -= 1f;
        if (Input.GetKey(KeyCode.D)) input.x += 1f;
        if (Input.GetKey(KeyCode.A)) input.x -= 1f;
        SetControls(transform.rotation * input.normalized, Input.GetKey(KeyCode.LeftShift), Input.GetKey(KeyCode.LeftControl));
        UpdateWalking(Time.deltaTime);
        if (!m_running) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool run, bool walk)
    {
        m_moveDir = movedir;
        m_run = run;
        m_walk = walk;
    }

    /// <summary>Drains m_runStaminaDrain per second; refuses once stamina is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool CheckRun(Vector3 moveDir, float dt)
    {
        if (m_stamina <= 0f) return false;
        UseStamina(m_runStaminaDrain * dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override float GetJogSpeedFactor() { return 1f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override float GetRunSpeedFactor() { return 1f; }

    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return m_maxStamina; }
    public float GetStaminaPercentage() { return m_stamina / m_maxStamina; }
    public void UseStamina(float value) { m_stamina = Mathf.Max(0f, m_stamina - value); }
    public void AddStamina(float value) { m_stamina = Mathf.Min(m_maxStamina, m_stamina + value); }
}

/// <summary>The status effects a character has, by name.</summary>
public class SEMan
{
    public static readonly string s_statusEffectWet = "Wet";
    public readonly HashSet<string> m_effects = new HashSet<string>();

    public bool HaveStatusEffect(string name) { return m_effects.Contains(name); }
}
