/*
 * Debug panel for a cinematic orbit camera. Buttons step orbitId through the player bodies by type
 * and by id, sliders edit the camera's orbit values directly, and a toggle turns off a body's AI.
 * orbitId is the single selection state: each draw compares it with lastOrbitId, resolves the
 * matching body into lastBody and retargets the camera, so button clicks and inspector edits take
 * effect the same way. Brains turned off for a body are remembered in a dictionary, so exactly
 * those are turned back on later.
 */
using System.Collections.Generic;
using UnityEngine;

public class EnemyCinematicsDebugMenu : CustomDebugSection
{
    public int orbitId = 0;
    List<string> orderedTypes = new List<string>();
    /// <summary>
    /// Maps a body to the brains this panel turned off; whether the body has a key is what the AI
    /// toggle shows.
    /// </summary>
    Dictionary<PControllerManager, List<PBrain>> bodiesWithBrainsDisabled = new Dictionary<PControllerManager, List<PBrain>>();
    public GameObject highlight;

    public override void DebugOnEnable()
    {
    }

    PControllerManager lastBody;
    int lastOrbitId = 0;

    /// <summary>
    /// Collects the distinct body types in sorted order and picks the type after lastBody's. If
    /// lastBody's type is the last one, or there is no lastBody, next stays the first type, so the
    /// choice wraps: with types A, B, C and lastBody of type C the loop never matches and A is
    /// chosen. orbitId then becomes the first body of that type in ALL_PLAYER_BODIES order.
    /// </summary>
    void GoToNextType()
    {
        orderedTypes.Clear();
        foreach(var mgr in PControllerManager.ALL_PLAYER_BODIES)
        {
            if(!orderedTypes.Contains(mgr.bodyType)) orderedTypes.Add(mgr.bodyType);
        }
        orderedTypes.Sort();
        if (orderedTypes.Count == 0) return;
        var next = orderedTypes[0];
        if (lastBody != null)
        {
            for(int i=0; i<orderedTypes.Count-1; i++)
            {
                if (orderedTypes[i] == lastBody.bodyType)
                {
                    next = orderedTypes[i + 1];
                    break;
                }
            }
        }
        foreach (var mgr in PControllerManager.ALL_PLAYER_BODIES)
        {
            if (mgr.bodyType == next)
            {
                orbitId = mgr.ObjectId;
                break;
            }
        }
    }

    /// <summary>
    /// Within lastBody's type, picks the smallest id above lastBody's, or else the smallest id
    /// overall, skipping the current orbitId. With ids 3, 7, 9 and lastBody 7 the result is 9, and
    /// from 9 it wraps to 3. If no other body has that type, both stay -1 and orbitId becomes -1.
    /// </summary>
    void GoToNextBody()
    {
        if (lastBody == null) return;
        int first = -1;
        int next = -1;
        foreach(var mgr in PControllerManager.ALL_PLAYER_BODIES)
        {
            if(mgr.bodyType == lastBody.bodyType && mgr.ObjectId != orbitId)
            {
                if(first == -1 || mgr.ObjectId < first)
                {
                    first = mgr.ObjectId;
                }
                if(mgr.ObjectId > lastBody.ObjectId)
                {
                    if(next == -1 || mgr.ObjectId < next)
                    {
                        next = mgr.ObjectId;
                    }
                }
            }
        }
        orbitId = next != -1 ? next : first;
    }

    public override void OnSection()
    {
        var camera = CinematicOrbitCamera.instance;
        camera.shouldBeActive = GUILayout.Toggle(camera.shouldBeActive, "Orbit Cam Enabled");
        using (new DebugMenu.Horizontal())
        {
            if (GUILayout.Button("Next Type"))
            {
                GoToNextType();
            }
            if (GUILayout.Button("Next Body"))
            {
                GoToNextBody();
            }
        }
        GUILayout.Label($"orbitId={orbitId}");
        var bodyName = lastBody != null ? lastBody.name : "";
        GUILayout.Label($"lastBody.name=" + bodyName);
        // Comparing against activeSelf means SetActive is called only on the frame the toggle is
        // clicked.
        bool hl = highlight.activeSelf;
        if(GUILayout.Toggle(hl, "Hightlight") != hl)
        {
            highlight.SetActive(!hl);
        }
        using (new DebugMenu.Horizontal())
        {
            GUILayout.Label("Angle", GUILayout.Width(100));
            camera.orbitAngle = GUILayout.HorizontalSlider(camera.orbitAngle, -89, 89);
        }
        using (new DebugMenu.Horizontal())
        {
            GUILayout.Label("Dist", GUILayout.Width(100));
            camera.orbitDist = GUILayout.HorizontalSlider(camera.orbitDist, 0.1f, 40);
        }
        using (new DebugMenu.Horizontal())
        {
            GUILayout.Label("Speed", GUILayout.Width(100));
            camera.orbitSpeed = GUILayout.HorizontalSlider(camera.orbitSpeed, -360, 360);
        }
        using (new DebugMenu.Horizontal())
        {
            GUILayout.Label("Offset", GUILayout.Width(100));
            camera.orbitOffset = GUILayout.HorizontalSlider(camera.orbitOffset, -10, 10);
        }
        using (new DebugMenu.Horizontal())
        {
            GUILayout.Label("OffsetY", GUILayout.Width(100));
            camera.orbitOffsetY = GUILayout.HorizontalSlider(camera.orbitOffsetY, -10, 10);
        }
        if(lastBody != null)
        {
            var disabled = bodiesWithBrainsDisabled.TryGetValue(lastBody, out var brainsToReenable);
            if(GUILayout.Toggle(disabled, "Disable AI") != disabled)
            {
                if (disabled)
                {
                    bodiesWithBrainsDisabled.Remove(lastBody);
                    foreach (var brain in brainsToReenable)
                    {
                        brain.enabled = true;
                    }
                    brainsToReenable.Clear();
                }
                else
                {
                    // Storing the list before turning the brains off makes the toggle read as on
                    // in the next frame and records which brains to restore.
                    brainsToReenable = bodiesWithBrainsDisabled[lastBody] = new List<PBrain>();
                    lastBody.GetComponentsInChildren(brainsToReenable);
                    foreach (var brain in brainsToReenable)
                    {
                        brain.enabled = false;
                    }
                }
            }
        }
        // Runs only when orbitId has changed, including through the buttons earlier in this same
        // draw. Both values start at 0, so nothing is targeted until orbitId first changes. If no
        // body has the id, lastBody keeps its earlier value and the camera stays on it.
        if (orbitId != lastOrbitId)
        {
            lastOrbitId = orbitId;
            foreach (var item in PControllerManager.ALL_PLAYER_BODIES)
            {
                if (item.ObjectId == orbitId)
                {
                    lastBody = item;
                }
            }
            CinematicOrbitCamera.instance.target = lastBody == null ? null : lastBody.transform;
            
        }
    }
}
