// Stand-in for the game's camera, camera effects, HUD, weather, menu, network objects and saved object data:
// only the members that the plug-in calls, reads by reflection or patches. Weather, menu and pause are plain
// state that the host sets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each LateUpdate, GameCamera copies m_fovTarget into m_fov, gives that field of view to both
/// cameras, and places the world camera 1.8 units above the local player and m_distance behind it,
/// turned with the player's rotation. Nothing happens until a local player and m_camera exist. The
/// other types hold plain state, and a ZDO returns the given default for any float name never set.
/// </summary>
public class GameCamera : MonoBehaviour
{
    public Camera m_camera;
    public Camera m_skyCamera;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_fov = 65f;
    public float m_fovTarget = 65f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { UpdateCamera(Time.deltaTime); }

    /// <summary>Places the world and sky cameras behind the local player at m_distance, with the game's field of view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        if (Player.m_localPlayer == null || m_camera == null) return;
        UpdateFOV();
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        m_camera.transform.position = pos;
        m_camera.transform.rotation = rot;
        m_camera.fieldOfView = m_fov;
        if (m_skyCamera != null) m_skyCamera.fieldOfView = m_fov;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFOV() { m_fov = m_fovTarget; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Transform player = Player.m_localPlayer.transform;
        rot = player.rotation;
        pos = player.position + Vector3.up * 1.8f - player.forward * m_distance;
    }
}

/// <summary>The depth-of-field behaviour that CameraEffects drives.</summary>
public class DepthOfField : MonoBehaviour
{
    public float focalDistance = 10f;
    public float focalSize = 4f;
    public float maxBlurSize = 0.035f;
    public float aperture = 5f;
}

public class MotionBlur
{
    public bool enabled = true;
}

public class PostProcessingProfile
{
    public MotionBlur motionBlur = new MotionBlur();
}

public class PostProcessing
{
    public PostProcessingProfile profile = new PostProcessingProfile();
}

public class CameraEffects : MonoBehaviour
{
    public DepthOfField m_dof;
    public LayerMask m_dofRayMask;
    public PostProcessing m_postProcessing;

    private void Update() { UpdateDOF(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDOF() { }
}

public class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public RectTransform m_staminaBar2Root;

    private void Awake() { m_instance = this; }

    public bool IsVisible() { return gameObject.activeSelf; }
}

public static class EnvMan
{
    public static bool s_wet;
    public static bool s_cold;
    public static bool s_freezing;

    public static bool IsWet() { return s_wet; }
    public static bool IsCold() { return s_cold; }
    public static bool IsFreezing() { return s_freezing; }
}

public static class Menu
{
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

public class ZNet
{
    public static ZNet instance;
}

public static class Game
{
    public static bool s_paused;

    public static bool IsPaused() { return s_paused; }
}

/// <summary>Saved values of a networked object.</summary>
public class ZDO
{
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

    public float GetFloat(string name, float defaultValue) { return m_floats.TryGetValue(name, out float value) ? value : defaultValue; }
    public void Set(string name, float value) { m_floats[name] = value; }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return true; }
    public ZDO GetZDO() { return m_zdo; }
}
