/*
 * Draws a name label for a creature that is not a player by cloning the game's player name tag and
 * driving it from its own component. Create builds the label anchored to a Transform, and returns
 * null when the prefab or its text is missing. Show must be called several times in quick
 * succession before the label fades in. Each frame, Update fades the text, eases the label toward
 * a point above the anchor, maps it onto the canvas and scales the font by camera distance.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Extensions;
using REPOLib.Modules;
using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Mimic;

// Name tag floating above the spawned mimic.
// The anchor is any Transform rather than an avatar bone.
class MimicNameTag : MonoBehaviour
{
    TextMeshProUGUI text;
    RectTransform rect;
    Transform feet;
    float headHeight = 1.5f;
    Vector3 followTarget;
    Vector3 worldPosition;
    /// <summary>
    /// Height above the anchor that is currently used. It starts at 0, so a new tag rises from the
    /// anchor to its target height.
    /// </summary>
    float followTargetY;

    /// <summary>
    /// showTimer is how long the label stays faded in.
    /// </summary>
    float showTimer;
    /// <summary>
    /// Sum of recent Show calls. It must reach 1 before the label shows.
    /// </summary>
    float showTimeTotal;
    /// <summary>
    /// Clears showTimeTotal after 0.5 s without a Show call.
    /// </summary>
    float showTimeTotalResetTimer;

    /// <summary>
    /// While true, the label fades out even if showTimer is still running.
    /// </summary>
    internal bool hidden;

    // Clones a name tag from the WorldSpaceUIParent's player name prefab
    // and strips its WorldSpaceUIPlayerName component.
    public static MimicNameTag Create(Transform feet, string playerName, float headHeight)
    {
        WorldSpaceUIParent uiParent = WorldSpaceUIParent.instance;
        if (!uiParent || !uiParent.playerNamePrefab)
            return null;

        GameObject tag = UnityEngine.Object.Instantiate(uiParent.playerNamePrefab, uiParent.transform.position, uiParent.transform.rotation, uiParent.transform);
        tag.name = "MimicNameTag";

        WorldSpaceUIPlayerName playerTag = tag.GetComponent<WorldSpaceUIPlayerName>();
        TextMeshProUGUI text = playerTag ? playerTag.text : tag.GetComponentInChildren<TextMeshProUGUI>(true);

        // Drop the vanilla component so this one drives the tag
        if (playerTag)
        {
            UnityEngine.Object.DestroyImmediate(playerTag);
        }

        if (!text)
        {
            UnityEngine.Object.Destroy(tag);
            return null;
        }

        MimicNameTag result = tag.AddComponent<MimicNameTag>();
        result.text = text;
        result.rect = tag.GetComponent<RectTransform>();
        result.feet = feet;
        result.headHeight = headHeight;
        result.followTarget = feet.position;

        text.text = playerName;
        // Starts fully transparent, so the label stays invisible until Update fades it in after
        // enough Show calls.
        text.color = new Color(1f, 1f, 1f, 0f);

        return result;
    }

    // Changes the shown name and the head height
    public void SetName(string playerName, float height)
    {
        if (text)
            text.text = playerName;
        headHeight = height;
    }

    public void Show()
    {
        // Each call adds 0.25 and restarts the 0.5 s reset window, so four calls with gaps under
        // 0.5 s are needed. Calls at 0, 0.2, 0.4 and 0.6 s reach 1.0 and show the label for 0.5 s.
        showTimeTotal += 0.25f;
        showTimeTotalResetTimer = 0.5f;
        if (showTimeTotal >= 1f)
            showTimer = 0.5f;
    }

    void Update()
    {
        // Removes the tag once its anchor or its text has been destroyed.
        if (!feet || !text)
        {
            Destroy(gameObject);
            return;
        }

        if (showTimeTotalResetTimer > 0f && (showTimeTotalResetTimer -= Time.deltaTime) <= 0f)
            showTimeTotal = 0f;

        // Fades toward half opacity while shown. Spectating, hiding or an expired timer fades it
        // out four times faster.
        if (!hidden && !SpectateCamera.instance && showTimer > 0f)
        {
            showTimer -= Time.deltaTime;
            text.color = Color.Lerp(text.color, new Color(1f, 1f, 1f, 0.5f), Time.deltaTime * 5f);
        }
        else
        {
            text.color = Color.Lerp(text.color, new Color(1f, 1f, 1f, 0f), Time.deltaTime * 20f);
        }

        // Follow with spring lag
        followTarget = Vector3.Lerp(followTarget, feet.position, Time.deltaTime * 30f);
        float targetDistance = headHeight + 0.35f;
        // Uses the fast rate while more than 0.2 away from the target, then slows for the final
        // approach. With headHeight 1.5 the target is 1.85.
        float followYLerp = Mathf.Abs(followTargetY - targetDistance) > 0.2f ? 20f : 3f;
        followTargetY = Mathf.Lerp(followTargetY, targetDistance, Time.deltaTime * followYLerp);
        worldPosition = followTarget + Vector3.up * followTargetY;

        if (rect)
            rect.anchoredPosition = SemiFunc.UIWorldToCanvasPosition(worldPosition);

        // Base 20, minus camera distance
        Camera cam = Camera.main;
        if (cam)
            text.fontSize = 20f - Vector3.Distance(worldPosition, cam.transform.position);
    }
}
