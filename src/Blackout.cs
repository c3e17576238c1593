using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Sedimented;

// When the Sedimented strikes near the player, the lights around it flicker and go out, the
// flashlight dies, and a black vignette closes in. Moving while the power is out is reported
// to it. So: stand still.
internal static class Blackout
{
    public static bool Active;
    public static float Duration;

    private static SedimentedAI owner;
    private static bool inRound;
    private static Vector3 startPos;
    private static bool reported;
    private static float sinceStart;

    private static Canvas canvas;
    private static RawImage shade;
    private static float shadeTarget;
    private static float flash;        // brief red flash on scares
    private static float flickerLeft;  // the lights failing
    private static float flickerNext;
    private static bool caught;        // it got this player: a held red overlay

    public static void Begin(SedimentedAI who, Vector3 at, float duration, bool playerInRound)
    {
        // Duration and the saved state are set even when the player is out of range, so a far
        // player still gets owner and inRound set while Active stays false.
        Duration = duration;
        PlayerAvatar p = PlayerAvatar.instance;
        if (p == null)
            return;
        owner = who;
        inRound = playerInRound;
        startPos = p.transform.position;
        reported = false;
        sinceStart = 0f;

        // Only blacks things out if the player was near it.
        if (Vector3.Distance(p.transform.position, at) > Plugin.Range.Value * 1.6f)
            return;

        Active = true;
        DimLights(at);
        flickerLeft = 0.60f;
        flickerNext = 0f;

        EnsureCanvas();
        shadeTarget = Plugin.ShadeStrength.Value;
    }

    public static void End()
    {
        // Nothing was blacked out, so only the owner is dropped; the shade and flashlight are left
        // alone.
        if (!Active && dimmed.Count == 0)
        {
            owner = null;
            inRound = false;
            return;
        }
        Active = false;
        inRound = false;
        owner = null;
        caught = false;

        RestoreLights();
        shadeTarget = 0f;

        FlashlightController fl = FlashlightController.Instance;
        if (fl != null)
            fl.hideFlashlight = false;
    }

    public static void CaughtOver()
    {
        caught = false;
    }

    public static void Flash(bool me)
    {
        if (me)
            caught = true;      // it got this player
        else
            flash = 1f;         // another player got it: a scare
    }

    public static void Tick()
    {
        float dt = Time.deltaTime;

        // The flicker: lights blink before the power dies.
        if (Active && flickerLeft > 0f)
        {
            flickerLeft -= dt;
            flickerNext -= dt;
            if (flickerNext <= 0f)
            {
                // Over the 0.60 s flicker the lights toggle every 0.05 to 0.14 s, each toggle an
                // even coin flip for on or off.
                flickerNext = UnityEngine.Random.Range(0.05f, 0.14f);
                bool on = UnityEngine.Random.value < 0.5f;
                foreach (var t in dimmed)
                    if (t.light != null)
                        t.light.enabled = on && t.wasEnabled;
                foreach (var t in props)
                    if (t.light != null && t.light.lightComponent != null)
                        t.light.lightComponent.intensity = on && !t.wasOff ? t.intensity : 0f;
            }
            if (flickerLeft <= 0f)
            {
                foreach (var t in dimmed)
                    if (t.light != null)
                        t.light.enabled = false;
                foreach (var t in props)
                    if (t.light != null && t.light.lightComponent != null)
                        t.light.lightComponent.intensity = 0f;
            }
        }

        FlashlightController flc = FlashlightController.Instance;
        if (flc != null && Active)
            flc.hideFlashlight = flickerLeft <= 0f;   // dies once the lights have gone

        // Keep the level music interrupted while the power is out.
        if (Active && LevelMusic.instance != null)
            LevelMusic.instance.Interrupt(3f);

        // The screen: dark while the power is out, a red flash on scares, held red when caught.
        if (shade != null)
        {
            // The darkness is last frame's alpha without last frame's flash on top of it.
            float strength = shade.color.a - flash * 0.4f;
            // While flickering the shade only reaches 30% of its target: a ShadeStrength of 0.8
            // holds at 0.24, then 0.8 once the lights are out.
            float targetNow = shadeTarget * (Active && flickerLeft > 0f ? 0.3f : 1f);
            // Darkening is instant but clearing is gradual: from 0.8 at 1.5 per second the screen
            // clears in about 0.53 s.
            strength = targetNow > strength ? targetNow : Mathf.MoveTowards(strength, targetNow, dt * 1.5f);
            if (flash > 0f)
                flash = Mathf.MoveTowards(flash, 0f, dt * 2.5f);

            if (caught)
            {
                // A held deep red: it got this player.
                shade.color = new Color(0.7f, 0f, 0f, 0.5f);
                shade.enabled = true;
                // Returning here also skips the movement check, so a caught player is never
                // reported.
                return;
            }
            else
            {
                // The flash adds up to 0.6 red and 0.4 alpha on top of the darkness.
                shade.color = new Color(flash * 0.6f, 0f, 0f, Mathf.Clamp01(strength + flash * 0.4f));
                shade.enabled = shade.color.a > 0.005f;
            }
        }

        // Moving gives the player away: walking, jumping or grabbing, once the power is out
        // and the settle time has passed.
        if (!Active || !inRound || reported || flickerLeft > 0f)
            return;
        // The settle timer only runs once the flicker has ended, so SettleSeconds counts from the
        // lights dying, not from Begin.
        sinceStart += dt;
        PlayerAvatar p = PlayerAvatar.instance;
        if (p == null || p.deadSet || p.isTumbling || owner == null)
            return;
        // Moves in the first seconds don't count.
        if (sinceStart < Plugin.SettleSeconds.Value)
            return;
        // The 0.15 dead zone keeps stick drift from counting as movement.
        bool moved = Mathf.Abs(SemiFunc.InputMovementX()) > 0.15f ||
                     Mathf.Abs(SemiFunc.InputMovementY()) > 0.15f ||
                     SemiFunc.InputDown(InputKey.Jump) ||
                     SemiFunc.InputDown(InputKey.Grab);
        if (moved)
        {
            // One report per blackout; Begin clears the flag for the next one.
            reported = true;
            owner.ReportMoved();
        }
    }

    private static void DimLights(Vector3 at)
    {
        // Restoring first means a second strike never saves already-zeroed values as the
        // originals.
        RestoreLights();
        // With a Range of 10 and a LightRadiusFactor of 1.5, lights within 15 m go dark.
        float r = Plugin.Range.Value * Plugin.LightRadiusFactor.Value;

        // The level's own lights go through the game's lighting system. Switching the prop
        // lights off for real makes it stick, and their emission goes off with them.
        LightManager lm = LightManager.instance;
        if (lm != null)
        {
            foreach (PropLight pl in lm.propLights)
            {
                if (pl == null || pl.lightComponent == null || Vector3.Distance(pl.transform.position, at) > r)
                    continue;
                props.Add((pl, pl.originalIntensity, pl.turnedOff));
                // Zeroing originalIntensity and setting turnedOff keeps the light manager from
                // bringing the light back before RestoreLights.
                pl.originalIntensity = 0f;
                pl.lightComponent.intensity = 0f;
                pl.turnedOff = true;
                if (pl.hasHalo && pl.halo != null)
                    pl.halo.enabled = false;
            }
            foreach (PropLightEmission pe in lm.propEmissions)
            {
                if (pe == null || pe.material == null || Vector3.Distance(pe.transform.position, at) > r)
                    continue;
                emissions.Add((pe, pe.originalEmission, pe.turnedOff));
                // Same for emission: with the original set to black the glow stays off.
                pe.originalEmission = Color.black;
                pe.material.SetColor(EmissionColorId, Color.black);
                pe.turnedOff = true;
            }
        }

        // Everything else that's lit - enemies, hazards, level lights.
        if (Time.time - lightsScannedAt > 5f)
        {
            // The scene-wide search is cached for 5 s, so strikes close together reuse the same
            // array.
            allLights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            lightsScannedAt = Time.time;
        }
        foreach (Light l in allLights)
        {
            // Lights that are already off are skipped so that restoring never switches them on.
            if (l == null || !l.enabled || l.type == LightType.Directional)
                continue;
            if (l.GetComponent<PropLight>() != null)
                continue;                   // killed for real above
            if (Vector3.Distance(l.transform.position, at) > r)
                continue;
            if (l.GetComponentInParent<PlayerAvatar>() != null)
                continue;                   // the players' own lights
            if (l.GetComponentInParent<FlashlightController>() != null)
                continue;                   // the flashlight is hidden instead
            if (owner != null && l.transform.IsChildOf(owner.transform.root))
                continue;                   // this is the Sedimented's own light
            dimmed.Add((l, l.intensity, true));
        }

        Plugin.Log.LogInfo($"blackout: {props.Count} prop lights, {emissions.Count} emissive props, " +
                           $"{dimmed.Count} other lights within {r:0} m");
    }

    private static void RestoreLights()
    {
        foreach (var t in dimmed)
            if (t.light != null)
            {
                t.light.enabled = t.wasEnabled;
                t.light.intensity = t.intensity;
            }
        dimmed.Clear();

        foreach (var t in props)
            if (t.light != null)
            {
                // The manager's own fields get their saved values back, so it treats the light as
                // it did before.
                t.light.originalIntensity = t.intensity;
                t.light.turnedOff = t.wasOff;
                // Intensity is only written to lights active in the hierarchy that were on.
                if (t.light.lightComponent != null && t.light.gameObject.activeInHierarchy && !t.wasOff)
                    t.light.lightComponent.intensity = t.intensity;
                if (t.light.hasHalo && t.light.halo != null)
                    t.light.halo.enabled = !t.wasOff;
            }
        props.Clear();

        foreach (var t in emissions)
            if (t.light != null && t.light.material != null)
            {
                t.light.originalEmission = t.color;
                t.light.turnedOff = t.wasOff;
                t.light.material.SetColor(EmissionColorId, t.wasOff ? Color.black : t.color);
            }
        emissions.Clear();
    }

    // --- the screen ---

    private static void EnsureCanvas()
    {
        if (canvas != null)
            return;
        GameObject go = new GameObject("Sedimented Blackout Canvas");
        // Created once and kept across scene loads; EnsureCanvas returns early after that.
        UnityEngine.Object.DontDestroyOnLoad(go);
        canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws the shade over overlay canvases with lower orders.
        canvas.sortingOrder = 5000;

        GameObject imageGO = new GameObject("Shade");
        imageGO.transform.SetParent(go.transform, false);
        shade = imageGO.AddComponent<RawImage>();
        shade.texture = RadialTexture();
        // The shade must not catch clicks meant for the UI beneath it.
        shade.raycastTarget = false;
        shade.color = new Color(0f, 0f, 0f, 0f);
        RectTransform rt = shade.rectTransform;
        // Anchored corner to corner with zero offsets, so it always fills the screen.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    // Darkness that's heaviest at the edge and lightest in the middle: the point of view.
    private static Texture2D RadialTexture()
    {
        const int S = 256;
        Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        // Clamp keeps opposite edges from bleeding into each other when stretched.
        tex.wrapMode = TextureWrapMode.Clamp;
        Color32[] px = new Color32[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float dx = (x + 0.5f) / S - 0.5f;
                float dy = (y + 0.5f) / S - 0.5f;
                // A corner pixel gives about 1.41; the clamp below caps it at 1.
                float d = Mathf.Sqrt(dx * dx + dy * dy) / 0.5f;           // 0 center, 1 edge
                // Fully clear inside d 0.15, fully dark from d 0.75, with a smooth ramp between.
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.15f) / 0.6f));
                // Texture alpha runs from 0.72 in the middle to 1 at the edge, and is then scaled
                // by the shade color's alpha.
                px[y * S + x] = new Color32(0, 0, 0, (byte)(Mathf.Lerp(0.72f, 1f, a) * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // --- lights ---

    private static readonly List<(Light light, float intensity, bool wasEnabled)> dimmed = new List<(Light, float, bool)>();

    // The level's prop lights, switched off through the light manager.
    private static readonly List<(PropLight light, float intensity, bool wasOff)> props = new List<(PropLight, float, bool)>();

    // And some lamps glow through an emission color the manager also owns.
    private static readonly List<(PropLightEmission light, Color color, bool wasOff)> emissions = new List<(PropLightEmission, Color, bool)>();
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Empty rather than null, so the loop works before the first scan; lightsScannedAt at -100
    /// forces that first scan.
    /// </summary>
    private static Light[] allLights = new Light[0];
    private static float lightsScannedAt = -100f;
}
