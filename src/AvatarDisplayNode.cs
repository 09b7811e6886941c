/*
 * Renders a layered avatar in Unity UI from a map of slot names to part ids. Each part's sprites
 * load asynchronously through AvatarLoader and land either on a single Image node or on numbered
 * layer Images inside per-slot containers. UpdateAvatar first expands the character pseudo-slot
 * into face and body and consumes the face-hidden marker, then stores the result in
 * currentAvatarData; every load callback checks that dictionary, so results for a part that has
 * since been replaced are dropped. A pendingLoads counter, set before any load starts and
 * decremented once per part, keeps the avatar's CanvasGroup at alpha 0 until the last part
 * completes. The hat, bandana and hidesCategories rules run once right away and again after the
 * last load, because load callbacks reactivate nodes those rules hid.
 */
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Utilities;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

/// <summary>
/// Slot-to-node lookups live in three dictionaries built once in Awake. currentAvatarData is the
/// single record of which part each slot shows, and every load callback and hide rule reads it, so
/// it must be replaced before any loads start.
/// </summary>
public class AvatarDisplayNode : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// These images back the single-sprite slots face, facial_hair, mouth_accessories and body.
    /// InitializeSpriteReferences registers only the ones assigned, and a slot with no image is
    /// ignored by every later pass even when the avatar data names a part for it.
    /// </summary>
    [Header("Avatar Layers - Single Sprites")]
    [SerializeField] private Image faceSprite;
    [SerializeField] private Image facialHairSprite;
    [SerializeField] private Image mouthAccessoriesSprite;
    [SerializeField] private Image bodySprite;
    
    /// <summary>
    /// Each container holds child Images named by GetLayerNodeName, for example HairLayer1 and
    /// HairLayer2. Layers are looked up by name with Transform.Find, so a missing or misnamed child
    /// is silently skipped rather than raising an error.
    /// </summary>
    [Header("Avatar Layers - Multi-Layer Containers")]
    [SerializeField] private Transform hairContainer;
    [SerializeField] private Transform earAccessoriesContainer;
    [SerializeField] private Transform sunglassesContainer;
    [SerializeField] private Transform hatContainer;
    [SerializeField] private Transform clothingLayer1Container;
    [SerializeField] private Transform clothingLayer2Container;
    [Tooltip("Optional back-container for clothinglayer2. Place earlier in hierarchy than Body/clothinglayer1 so layers tagged position:\"back\" render behind them.")]
    [SerializeField] private Transform clothingLayer2BackContainer;
    [SerializeField] private Transform clothingLayer3Container;
    [SerializeField] private Transform neckBelowCollarContainer;
    [SerializeField] private Transform neckAboveCollarContainer;
    [SerializeField] private Transform waistContainer;
    [SerializeField] private Transform fullbodyContainer;
    [Tooltip("Container for neck_brace items (e.g. the Compensator). Position it at the same level as the Sunglasses container so the artwork sits at the throat. Children must be named NeckbraceLayer1/2/3.")]
    [SerializeField] private Transform neckBraceContainer;
    [Tooltip("Container for face_injuries items (Clem's Revenge easter egg: cuts / black eye / plasters drawn over the face). 120x150, same anchor as Face; sits above Face/FacialHair/MouthAccessories and below Sunglasses. Children must be named FaceinjuriesLayer1/2/3.")]
    [SerializeField] private Transform faceInjuriesContainer;
    [Tooltip("Container for face_paint items (Season 3 clown / rogue paint). 120x150, same anchor as Face; sits directly above Face and below FacialHair so beards cover the paint. Children must be named FacepaintLayer1/2/3.")]
    [SerializeField] private Transform facePaintContainer;
    [Tooltip("Container for mask items (Season 3). 120x150, same anchor as Hat; sits just below Hair so sunglasses and hats render over a mask. Children must be named MaskLayer1/2/3.")]
    [SerializeField] private Transform maskContainer;

    /// <summary>
    /// A back container receives layers only in the many-layer path and only when a layer's
    /// position is "back". Registering one also makes clears and hidesCategories affect it together
    /// with its front container.
    /// </summary>
    [Header("Avatar Layers - Back Containers (render behind Body for position:\"back\" layers)")]
    [Tooltip("Place each of these earlier in the hierarchy than Body (next to ClothingLayer2Back) so layers tagged position:\"back\" render behind the avatar. Children must be named like the front container (e.g. HatLayer1/2/3).")]
    [SerializeField] private Transform clothingLayer1BackContainer;
    [SerializeField] private Transform fullbodyBackContainer;
    [SerializeField] private Transform hatBackContainer;
    [SerializeField] private Transform hairBackContainer;
    [SerializeField] private Transform neckBelowCollarBackContainer;
    [SerializeField] private Transform neckAboveCollarBackContainer;
    [Tooltip("Back container for neck_brace (Compensator's back strap). Same position as NeckBrace, placed behind Body. Children named NeckbraceLayer1/2/3.")]
    [SerializeField] private Transform neckBraceBackContainer;
    [Tooltip("Back container for waist items (e.g. the bag's rear strap). Same position as Waist, placed behind Body. Children named WaistLayer1/2/3.")]
    [SerializeField] private Transform waistBackContainer;
    
    /// <summary>
    /// ApplyLayerSprite picks one of these by the lower-cased blend mode name of a layer. An
    /// unassigned material logs a warning and the layer falls back to the default UI material
    /// instead of failing. Single-sprite slots never use them.
    /// </summary>
    [Header("Blend Mode Materials")]
    [Tooltip("Material for multiply blend mode (darkens underlying pixels, 100% strength)")]
    [SerializeField] private Material multiplyBlendMaterial;
    [Tooltip("Material for multiply blend mode at 80% strength")]
    [SerializeField] private Material multiplyBlend80Material;
    [Tooltip("Material for multiply blend mode at 70% strength")]
    [SerializeField] private Material multiplyBlend70Material;
    [Tooltip("Material for multiply blend mode at 60% strength (Season 2 shadows)")]
    [SerializeField] private Material multiplyBlend60Material;
    [Tooltip("Material for multiply blend mode at 50% strength (subtle shadow effect)")]
    [SerializeField] private Material multiplyBlend50Material;
    [Tooltip("Material for hard light blend mode (tests blend pixel, not base)")]
    [SerializeField] private Material hardLightBlendMaterial;
    [Tooltip("Material for hard light blend at 70% strength")]
    [SerializeField] private Material hardLightBlend70Material;
    [Tooltip("Material for hard light blend at 80% strength (Season 2 face injuries: black eye)")]
    [SerializeField] private Material hardLightBlend80Material;
    [Tooltip("Material for overlay blend mode (tests base pixel, not blend)")]
    [SerializeField] private Material overlayBlendMaterial;
    [Tooltip("Material for pin light blend mode (Season 2 flip-up lens, etc.)")]
    [SerializeField] private Material pinLightBlendMaterial;
    [Tooltip("Material for soft light blend mode (Season 3 Rogue Paint red mouth)")]
    [SerializeField] private Material softLightBlendMaterial;

    /// <summary>
    /// When true, InitializeSpriteReferences resets the four single-sprite images to the default UI
    /// material; layer images inside containers are not touched by this setting.
    /// </summary>
    [Header("Settings")]
    [SerializeField] private bool usePixelPerfectFiltering = true;

    /// <summary>
    /// Source of layer counts, per-layer sprite keys, blend modes, positions, regions and hide
    /// rules. When it is null, every multi-layer part loads as one layer, no character suffix
    /// applies, and no hide rule fires.
    /// </summary>
    [Header("Database")]
    [SerializeField] private LorlaVo.Data.AvatarPartsDatabase avatarPartsDatabase;
    
    /// <summary>
    /// Slot name to part id for the avatar now shown, after character expansion and face-hidden
    /// handling. Values are typed object but UpdateAvatar only stores strings, and readers compare
    /// them through ToString. Each UpdateAvatar call replaces it wholesale, which is what makes
    /// older load callbacks fail IsCurrentPart.
    /// </summary>
    private Dictionary<string, object> currentAvatarData = new Dictionary<string, object>();
    /// <summary>
    /// Filled only in InitializeSpriteReferences, so its keys are exactly the assigned single
    /// images and no value is ever null.
    /// </summary>
    private Dictionary<string, Image> singleSpriteNodes = new Dictionary<string, Image>();
    /// <summary>
    /// Front containers by slot key, filled once in Awake and never holding null; the clear helpers
    /// rely on this since they do not null-check.
    /// </summary>
    private Dictionary<string, Transform> multiLayerContainers = new Dictionary<string, Transform>();
    // Back-layer containers for items authored with layers[n].position == "back".
    // Parallel to multiLayerContainers: same key, sits BEHIND Body in the hierarchy.
    private Dictionary<string, Transform> backContainers = new Dictionary<string, Transform>();
    // Season 3: the avatar-wide character (face + body); used to pick per-character
    // sprite variants for the other parts.
    private string currentCharacterId;

    /// <summary>
    /// Raised from OnPointerClick; listeners may be added in the inspector or from code.
    /// </summary>
    public UnityEngine.Events.UnityEvent OnClicked = new UnityEngine.Events.UnityEvent();
    
    /// <summary>
    /// Order matters here: the dictionaries must exist before ClearAllLayers iterates them, while
    /// the two reparenting steps work on serialized fields directly. Everything starts hidden, so
    /// nothing is visible until the first UpdateAvatar.
    /// </summary>
    private void Awake()
    {
        InitializeSpriteReferences();
        // Move the fullbody container to the root so it draws above the rest of the avatar.
        ReparentFullbodyAboveFace();
        // Sunglasses must draw above Hair so patterns with transparent gaps show skin, not hair.
        ReorderSunglassesAboveHair();
        ClearAllLayers();
    }

    /// <summary>
    /// Subscribes only if the loader singleton already exists at enable time; otherwise neither
    /// event reaches this node until it is disabled and enabled again.
    /// </summary>
    void OnEnable()
    {
        if (AvatarLoader.Instance != null)
        {
            AvatarLoader.Instance.OnPartLoaded += OnPartTextureReady;
            AvatarLoader.Instance.OnCacheCleared += OnCacheCleared;
        }
    }

    /// <summary>
    /// Mirrors OnEnable so a disabled node receives no loader events. Removing a handler that was
    /// never added is harmless for C# events.
    /// </summary>
    void OnDisable()
    {
        if (AvatarLoader.Instance != null)
        {
            AvatarLoader.Instance.OnPartLoaded -= OnPartTextureReady;
            AvatarLoader.Instance.OnCacheCleared -= OnCacheCleared;
        }
    }
    
    /// <summary>
    /// A slot key may appear in both multiLayerContainers and backContainers. A back container
    /// registered for a slot that has no front container is still cleared and hidden, but it never
    /// receives layers, because loading walks only the front map.
    /// </summary>
    private void InitializeSpriteReferences()
    {
        if (faceSprite != null) singleSpriteNodes["face"] = faceSprite;
        if (facialHairSprite != null) singleSpriteNodes["facial_hair"] = facialHairSprite;
        if (mouthAccessoriesSprite != null) singleSpriteNodes["mouth_accessories"] = mouthAccessoriesSprite;
        if (bodySprite != null) singleSpriteNodes["body"] = bodySprite;
        
        if (hairContainer != null) multiLayerContainers["hair"] = hairContainer;
        if (earAccessoriesContainer != null) multiLayerContainers["ear_accessories"] = earAccessoriesContainer;
        if (sunglassesContainer != null) multiLayerContainers["sunglasses"] = sunglassesContainer;
        if (hatContainer != null) multiLayerContainers["hat"] = hatContainer;
        if (clothingLayer1Container != null) multiLayerContainers["clothinglayer1"] = clothingLayer1Container;
        if (clothingLayer2Container != null) multiLayerContainers["clothinglayer2"] = clothingLayer2Container;
        if (clothingLayer2BackContainer != null) backContainers["clothinglayer2"] = clothingLayer2BackContainer;
        if (clothingLayer1BackContainer != null) backContainers["clothinglayer1"] = clothingLayer1BackContainer;
        if (fullbodyBackContainer != null) backContainers["fullbody"] = fullbodyBackContainer;
        if (hatBackContainer != null) backContainers["hat"] = hatBackContainer;
        if (hairBackContainer != null) backContainers["hair"] = hairBackContainer;
        if (neckBelowCollarBackContainer != null) backContainers["neck_below_collar"] = neckBelowCollarBackContainer;
        if (neckAboveCollarBackContainer != null) backContainers["neck_above_collar"] = neckAboveCollarBackContainer;
        if (neckBraceBackContainer != null) backContainers["neck_brace"] = neckBraceBackContainer;
        if (waistBackContainer != null) backContainers["waist"] = waistBackContainer;
        if (clothingLayer3Container != null) multiLayerContainers["clothinglayer3"] = clothingLayer3Container;
        if (neckBelowCollarContainer != null) multiLayerContainers["neck_below_collar"] = neckBelowCollarContainer;
        if (neckAboveCollarContainer != null) multiLayerContainers["neck_above_collar"] = neckAboveCollarContainer;
        if (waistContainer != null) multiLayerContainers["waist"] = waistContainer;
        if (fullbodyContainer != null) multiLayerContainers["fullbody"] = fullbodyContainer;
        if (neckBraceContainer != null) multiLayerContainers["neck_brace"] = neckBraceContainer;
        if (faceInjuriesContainer != null) multiLayerContainers["face_injuries"] = faceInjuriesContainer;
        if (facePaintContainer != null) multiLayerContainers["face_paint"] = facePaintContainer;
        if (maskContainer != null) multiLayerContainers["mask"] = maskContainer;

        // GetComponent<Image>() returns the Image on the same GameObject, so this resets the
        // registered image itself to the default material.
        foreach (var sprite in singleSpriteNodes.Values)
        {
            sprite.gameObject.SetActive(false);
            if (usePixelPerfectFiltering)
            {
                sprite.GetComponent<Image>().material = null;
            }
        }
        
        // Containers start inactive; ApplyMultiLayerPart activates one only when its first
        // non-null sprite arrives.
        foreach (var container in multiLayerContainers.Values)
        {
            container.gameObject.SetActive(false);
        }
        foreach (var back in backContainers.Values)
        {
            back.gameObject.SetActive(false);
        }
    }
    
    // Move the fullbody container to be a direct child of this node, at the LAST sibling
    // index so it draws above the other avatar layers. The local transform is kept.
    private void ReparentFullbodyAboveFace()
    {
        if (fullbodyContainer == null) return;

        // Passing false keeps the local position, rotation and scale values, so placement is now
        // relative to this node rather than the old parent. Unity UI draws later siblings over
        // earlier ones, which is why the container becomes the last child.
        fullbodyContainer.SetParent(transform, false);
        fullbodyContainer.SetAsLastSibling();
    }

    // Sunglasses container is moved to Hair's sibling index when it sits below Hair,
    // so see-through sunglasses patterns show the avatar's skin rather than the hair.
    private void ReorderSunglassesAboveHair()
    {
        // Nothing moves unless both containers exist and share a parent, since sibling indices
        // only compare within one parent.
        if (hairContainer == null || sunglassesContainer == null) return;
        if (sunglassesContainer.parent != hairContainer.parent) return;
        // Example: with sunglasses at index 2 and hair at 5, setting sunglasses to 5 shifts hair
        // down to 4, so sunglasses now come after hair and draw over it. If sunglasses are already
        // later, the order is left alone.
        if (sunglassesContainer.GetSiblingIndex() < hairContainer.GetSiblingIndex())
        {
            sunglassesContainer.SetSiblingIndex(hairContainer.GetSiblingIndex());
        }
    }
    
    private int GetLayerCount(string partId)
    {
        if (avatarPartsDatabase == null)
        {
            Log.W("[AvatarDisplayNode] AvatarPartsDatabase is null - using default layer count");
            return 1;
        }
        
        var partData = avatarPartsDatabase.GetPartData(partId);
        if (partData == null)
        {
            Log.W($"[AvatarDisplayNode] Part not found in database: {partId} - using default layer count");
            return 1;
        }
        
        return partData.layerCount;
    }

    private bool DoesPartHideHair(string partId)
    {
        if (avatarPartsDatabase == null) return false;
        var partData = avatarPartsDatabase.GetPartData(partId);
        if (partData == null) return false;
        return partData.hidesHair;
    }

    /// <summary>
    /// Returns null when no face image is assigned. Otherwise it returns the face image's rect even
    /// while that image is hidden.
    /// </summary>
    public RectTransform FaceRectTransform
    {
        get
        {
            if (faceSprite == null) return null;
            return faceSprite.rectTransform;
        }
    }

    // Identical to UpdateAvatar.
    public void LoadAvatarFromData(Dictionary<string, string> avatarData)
    {
        UpdateAvatar(avatarData);
    }

    // Season 3: expand the "character" pseudo-slot into concrete face + body parts.
    // Never throws: a name that is not a database character degrades to no face/body
    // (so nothing renders) and is logged once.
    private Dictionary<string, string> ExpandCharacterSlot(Dictionary<string, string> avatarData)
    {
        // Input without a non-empty "character" comes back as the same instance, unchanged.
        // Otherwise a copy is made, so the caller's dictionary is never modified.
        if (!avatarData.TryGetValue("character", out var characterId) || string.IsNullOrEmpty(characterId))
            return avatarData;

        var expanded = new Dictionary<string, string>(avatarData);
        expanded.Remove("character"); // pseudo-slot; never a file-loadable category

        var characterData = avatarPartsDatabase != null
            ? avatarPartsDatabase.GetPartData(characterId) : null;
        if (characterData == null)
        {
            Log.W($"[AvatarDisplayNode] Character '{characterId}' not found in database; face/body not rendered");
            return expanded;
        }

        // The character's face and body keys overwrite any face or body the caller supplied; an
        // empty key leaves the caller's value in place. Example: {"character": c, "face": f,
        // "hat": h}, where c has both keys, becomes {"face": c.faceSprite, "body": c.bodySprite,
        // "hat": h}.
        if (!string.IsNullOrEmpty(characterData.faceSprite)) expanded["face"] = characterData.faceSprite;
        if (!string.IsNullOrEmpty(characterData.bodySprite)) expanded["body"] = characterData.bodySprite;
        return expanded;
    }

    // Marker for wearables that hide the whole face. It rides the avatar data under a
    // non-slot key.
    public const string FACE_HIDDEN_KEY = "face_hidden";
    public const string FACE_HIDDEN_VALUE = "true";

    // Consumes the marker and, when set, removes "face" from the set so no face sprite loads.
    private static Dictionary<string, string> ApplyFaceHiddenFlag(Dictionary<string, string> avatarData)
    {
        // Without the marker the original instance is returned; with it, a copy is made so the
        // caller's dictionary keeps its marker.
        if (!avatarData.TryGetValue(FACE_HIDDEN_KEY, out var hidden)) return avatarData;

        var flagged = new Dictionary<string, string>(avatarData);
        flagged.Remove(FACE_HIDDEN_KEY); // single-consumption; never falls through to another slot read

        // Only the exact, case-sensitive value "true" removes the face; any other value just drops
        // the marker.
        if (hidden == FACE_HIDDEN_VALUE)
            flagged.Remove("face"); // suppress the face sprite only; hair/ears/neck still show

        return flagged;
    }

    /// <summary>
    /// Steps run in a fixed order: record the character, expand it, apply the face marker, replace
    /// currentAvatarData, count pending loads, start loads or clears per slot, then run the hide
    /// rules. Counting and replacing must come before the loads, since callbacks depend on both.
    /// </summary>
    public void UpdateAvatar(Dictionary<string, string> avatarData)
    {
        // Null or empty input clears every node and currentAvatarData, but leaves the canvas group
        // alpha and pendingLoads as they were.
        if (avatarData == null || avatarData.Count == 0)
        {
            ClearDisplay();
            return;
        }

        // Remember the avatar-wide character so per-character variants can be picked.
        avatarData.TryGetValue("character", out currentCharacterId);

        // Composite face + body come from the character, not their own slots.
        avatarData = ExpandCharacterSlot(avatarData);

        // Drops the whole face when the marker is set.
        avatarData = ApplyFaceHiddenFlag(avatarData);

        // currentCharacterId is read before expansion because ExpandCharacterSlot removes the key.
        // When the input has no character, TryGetValue sets it to null, which GetCharacterArtKey
        // maps to S1char1. The copy means later edits to the caller's dictionary do not affect the
        // display. Keys that match no node are kept and are still seen by HandleHiddenCategories.
        currentAvatarData = new Dictionary<string, object>(avatarData.ToDictionary(k => k.Key, k => (object)k.Value));
        
        // Hide the avatar until all its sprites have loaded and can be shown together,
        // so they never pop in one layer at a time.
        if (canvasGroup == null)
        {
            // A CanvasGroup's alpha multiplies every child graphic, so one value hides the whole
            // avatar while loads run. The component is found or added once and then reused.
            canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null)
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
        canvasGroup.alpha = 0f;
        // The count is reset rather than adjusted. Callbacks from an earlier call that fail
        // IsCurrentPart return before decrementing, so they do not disturb the new total.
        pendingLoads = 0;
        // Adds one per slot that has both a node and a non-empty part id, matching exactly the
        // slots the loops below hand to ApplySingleLayerPart or ApplyMultiLayerPart, each of which
        // completes once. Example: face, body and hair set, hat absent, gives 3. The total is
        // complete before any load starts, so a callback that runs before the loops finish still
        // decrements a full count.
        foreach (var category in singleSpriteNodes)
        {
            if (currentAvatarData.ContainsKey(category.Key) &&
                !string.IsNullOrEmpty(currentAvatarData[category.Key]?.ToString()))
                pendingLoads++;
        }
        foreach (var category in multiLayerContainers)
        {
            if (currentAvatarData.ContainsKey(category.Key) &&
                !string.IsNullOrEmpty(currentAvatarData[category.Key]?.ToString()))
                pendingLoads++;
        }
        // With nothing to load, no callback would ever restore the alpha, so it is restored here.
        if (pendingLoads == 0)
            canvasGroup.alpha = 1f;

        // Slots absent from the data or holding an empty id are cleared, so parts from the
        // previous avatar never linger.
        foreach (var category in singleSpriteNodes)
        {
            var categoryName = category.Key;
            var spriteNode = category.Value;

            if (currentAvatarData.ContainsKey(categoryName))
            {
                var partId = currentAvatarData[categoryName]?.ToString();
                if (!string.IsNullOrEmpty(partId))
                {
                    ApplySingleLayerPart(spriteNode, categoryName, partId);
                }
                else
                {
                    ClearSingleSprite(spriteNode);
                }
            }
            else
            {
                ClearSingleSprite(spriteNode);
            }
        }

        // For an absent or empty multi-layer slot the back container is cleared along with the
        // front one. ApplyMultiLayerPart clears both itself before loading.
        foreach (var category in multiLayerContainers)
        {
            var categoryName = category.Key;
            var container = category.Value;

            if (currentAvatarData.ContainsKey(categoryName))
            {
                var partId = currentAvatarData[categoryName]?.ToString();
                if (!string.IsNullOrEmpty(partId))
                {
                    ApplyMultiLayerPart(container, categoryName, partId);
                }
                else
                {
                    ClearMultiLayerContainer(container);
                    if (backContainers.TryGetValue(categoryName, out var backContainer))
                        ClearMultiLayerContainer(backContainer);
                }
            }
            else
            {
                ClearMultiLayerContainer(container);
                if (backContainers.TryGetValue(categoryName, out var backContainer))
                    ClearMultiLayerContainer(backContainer);
            }
        }
        
        // Immediate handler for hair - reads array directly, doesn't wait for async
        HandleHatHidesHair();

        // These rules run now against the data alone and again in OnPartLoadComplete, because load
        // callbacks activate containers and images the rules may have just hidden.
        // HandleHiddenCategories runs last so it can re-hide hair that HandleHatHidesHair
        // re-activated.
        HandleBandanaHidesMouthAccessories();

        // Handle hidesCategories for parts that are worn
        HandleHiddenCategories();
    }
    
    /// <summary>
    /// Forgetting the current parts makes any pending callbacks fail IsCurrentPart, so they are
    /// ignored. currentCharacterId, pendingLoads and the canvas group alpha are left unchanged.
    /// </summary>
    public void ClearDisplay()
    {
        foreach (var sprite in singleSpriteNodes.Values)
        {
            ClearSingleSprite(sprite);
        }
        
        foreach (var container in multiLayerContainers.Values)
        {
            ClearMultiLayerContainer(container);
        }

        foreach (var back in backContainers.Values)
        {
            ClearMultiLayerContainer(back);
        }

        currentAvatarData.Clear();
    }
    
    /// <summary>
    /// Completion is counted once whether the sprite arrived or not, so a failed load reveals the
    /// avatar with that slot hidden instead of stalling the reveal.
    /// </summary>
    private void ApplySingleLayerPart(Image sprite, string category, string partId)
    {
        var folderName = AvatarLoader.GetFolderForCategory(category);
        // Face and body sprite keys always load exactly as written; other parts
        // may resolve to a per-character variant.
        string lookupKey = category == "face" || category == "body"
            ? partId
            : ResolveCharacterVariant(partId, avatarPartsDatabase?.GetPartData(partId));

        // The staleness check compares against partId, the id stored in currentAvatarData, rather
        // than lookupKey, which may carry a character suffix.
        AvatarLoader.Instance.LoadAvatarPart(folderName, lookupKey, (loadedSprite) =>
        {
            // A load for a part that is no longer current in this slot is dropped.
            if (!IsCurrentPart(category, partId)) return;
            if (loadedSprite != null && sprite != null)
            {
                sprite.sprite = loadedSprite;
                sprite.enabled = true;
                sprite.gameObject.SetActive(true);
            }
            else if (sprite != null)
            {
                sprite.enabled = false;
                sprite.gameObject.SetActive(false);
            }

            OnPartLoadComplete();
        });
    }
    
    /// <summary>
    /// Clearing both containers first removes every layer of the previous part, since the new part
    /// may use fewer layers or different positions. OnPartLoadComplete is called once per call,
    /// after the last counted layer returns.
    /// </summary>
    private void ApplyMultiLayerPart(Transform container, string category, string partId)
    {
        ClearContainerLayers(container);
        if (backContainers.TryGetValue(category, out var backContainer))
            ClearContainerLayers(backContainer);

        // A part missing from the database is treated as one layer with normal blending.
        var partData = avatarPartsDatabase?.GetPartData(partId);
        var layerCount = partData != null ? partData.layerCount : 1;
        var folderName = AvatarLoader.GetFolderForCategory(category);

        // Track which container parents had at least one layer activated by this part, so
        // each parent is activated only once, when its first sprite arrives.
        var activatedParents = new HashSet<Transform>();

        // Count the layers that will actually load so the part signals completion once,
        // after its last layer. Layers tagged position == "back" go to the category's
        // back container when one exists.
        int layersToLoad = 0;
        int layersLoaded = 0;
        bool partSignalled = false;

        // The one-layer path always uses the front container and loads the part id itself, plus
        // any character suffix. Per-layer sprite keys and back positions apply only in the
        // many-layer path.
        if (layerCount == 1)
        {
            var layerName = GetLayerNodeName(category, 1);
            var layerNode = container.Find(layerName);
            if (layerNode != null)
            {
                var layerImage = layerNode.GetComponent<Image>();
                if (layerImage != null)
                {
                    layersToLoad = 1;
                    string blendMode = partData?.GetLayerBlendMode(1) ?? "normal";
                    AvatarLoader.Instance.LoadAvatarPart(folderName,
                        ResolveCharacterVariant(partId, partData),
                        (sprite) =>
                        {
                            if (!IsCurrentPart(category, partId)) return;
                            ApplyLayerSprite(layerImage, sprite, blendMode);
                            // HashSet.Add returns true only the first time, so the container is
                            // activated once, and only when a real sprite arrived; a failed load
                            // leaves it inactive.
                            if (sprite != null && activatedParents.Add(container))
                                container.gameObject.SetActive(true);
                            layersLoaded++;
                            if (!partSignalled && layersLoaded >= layersToLoad) { partSignalled = true; OnPartLoadComplete(); }
                        });
                }
            }
        }
        else
        {
            // Reached for any count other than 1. A count of 0 or below still checks layer 1 but,
            // unlike the one-layer path, loads GetLayerSprite(1) or "{partId}_layer1". Example: a
            // count of 3 checks Layer1 to Layer3, each in whichever container its position
            // selects.
            var maxChecks = Mathf.Max(layerCount, 1);

            // Pre-pass so layersToLoad is known before the load loop runs.
            for (int layerIndex = 1; layerIndex <= maxChecks; layerIndex++)
            {
                // The pre-pass must use the same parent resolution and node checks as the load
                // loop. Otherwise layersToLoad would not equal the number of callbacks, and
                // completion would fire early or not at all.
                var parent = ResolveLayerParent(category, layerIndex, partData, container);
                if (parent == null) continue;
                var layerNode = parent.Find(GetLayerNodeName(category, layerIndex));
                if (layerNode != null && layerNode.GetComponent<Image>() != null)
                    layersToLoad++;
            }

            for (int layerIndex = 1; layerIndex <= maxChecks; layerIndex++)
            {
                var parent = ResolveLayerParent(category, layerIndex, partData, container);
                if (parent == null) continue;
                var layerName = GetLayerNodeName(category, layerIndex);
                var layerNode = parent.Find(layerName);

                if (layerNode == null) continue;

                var layerImage = layerNode.GetComponent<Image>();
                if (layerImage == null) continue;

                // Each iteration gets its own capture so the closure references the
                // correct (layerImage, blendMode, parent) tuple per layer.
                var capturedLayerImage = layerImage;
                var capturedBlendMode = partData?.GetLayerBlendMode(layerIndex) ?? "normal";
                var capturedParent = parent;

                // Without database data the key is built from the id; for example, part "p" layer
                // 2 gives "p_layer2" before any character suffix.
                string spriteKey = partData?.GetLayerSprite(layerIndex) ?? $"{partId}_layer{layerIndex}";

                AvatarLoader.Instance.LoadAvatarPart(folderName,
                    ResolveCharacterVariant(spriteKey, partData),
                    (loadedSprite) =>
                    {
                        if (!IsCurrentPart(category, partId)) return;
                        ApplyLayerSprite(capturedLayerImage, loadedSprite, capturedBlendMode);
                        // capturedParent may be the back container, so front and back are each
                        // activated when they receive their own first sprite.
                        if (loadedSprite != null && activatedParents.Add(capturedParent))
                            capturedParent.gameObject.SetActive(true);
                        // layersLoaded and partSignalled are locals shared by every callback from
                        // this call. Example with three counted layers: the third return, loaded
                        // or failed, brings layersLoaded to 3 and signals once, and partSignalled
                        // then blocks any further signal.
                        layersLoaded++;
                        if (!partSignalled && layersLoaded >= layersToLoad) { partSignalled = true; OnPartLoadComplete(); }
                    });
            }
        }

        // Defensive: if no layers were enqueued for any reason (e.g. all layerNodes missing
        // from the prefab), still count this part load so pendingLoads doesn't wedge.
        if (layersToLoad == 0 && !partSignalled)
        {
            partSignalled = true;
            OnPartLoadComplete();
        }
    }

    // Season 3: a part that opts in with perCharacter loads a character-tailored sprite
    // (key suffixed with the character's art key). Otherwise the plain key is used.
    private string ResolveCharacterVariant(string spriteKey, LorlaVo.Data.AvatarPartsDatabase.AvatarPartData partData)
    {
        // Example: with perCharacter set, key "k" and character "S1char4", the result is
        // "k_S1char3". With no character recorded, the suffix comes from GetCharacterArtKey(null),
        // giving "k_S1char1".
        if (partData == null || !partData.perCharacter) return spriteKey;
        return $"{spriteKey}_{GetCharacterArtKey(currentCharacterId)}";
    }

    // True when the slot still holds the given part id.
    private bool IsCurrentPart(string category, string partId)
    {
        // The comparison is by string, so re-applying the same id to a slot keeps earlier
        // callbacks for that slot valid. A slot that was removed or cleared returns false.
        return currentAvatarData.TryGetValue(category, out var currentId) && currentId?.ToString() == partId;
    }

    // Canonical character id -> art-suffix key.
    public static string GetCharacterArtKey(string characterId)
    {
        // Ids listed together share one suffix. Any id not listed is returned unchanged and used
        // as its own suffix, so each such character id yields a distinct sprite key.
        switch (characterId)
        {
            case null:
            case "":
            case "S1char2":
                return "S1char1";
            case "S1char4":
                return "S1char3";
            default:
                return characterId;
        }
    }

    // Target parent for one layer. A layer tagged position == "back" parents to the
    // category's back container so it sits BEHIND the avatar body. Everything else, and
    // any category with no back container, uses the supplied (front) container.
    private Transform ResolveLayerParent(string category, int layerIndex,
        LorlaVo.Data.AvatarPartsDatabase.AvatarPartData partData, Transform frontContainer)
    {
        // The position string is compared case-sensitively to "back", and without part data every
        // layer goes to the front container. The result is null only when frontContainer is null.
        if (partData?.GetLayerPosition(layerIndex) == "back"
            && backContainers.TryGetValue(category, out var back))
        {
            return back;
        }
        return frontContainer;
    }
    
    /// <summary>
    /// Activates the image's own object but not its parent container; callers activate the
    /// container.
    /// </summary>
    private void ApplyLayerSprite(Image layerImage, Sprite sprite, string blendMode = "normal")
    {
        if (layerImage == null) return;

        if (sprite != null)
        {
            layerImage.sprite = sprite;
            layerImage.enabled = true;

            // Lower-casing lets names such as "Multiply" or "HardLight80" match. A null blend mode
            // falls to the default case.
            switch (blendMode?.ToLower())
            {
                case "multiply":
                    if (multiplyBlendMaterial != null)
                        layerImage.material = multiplyBlendMaterial;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Multiply blend requested but multiplyBlendMaterial is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "multiply80":
                    if (multiplyBlend80Material != null)
                        layerImage.material = multiplyBlend80Material;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Multiply80 blend requested but multiplyBlend80Material is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "multiply70":
                    if (multiplyBlend70Material != null)
                        layerImage.material = multiplyBlend70Material;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Multiply70 blend requested but multiplyBlend70Material is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "multiply60":
                    if (multiplyBlend60Material != null)
                        layerImage.material = multiplyBlend60Material;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Multiply60 blend requested but multiplyBlend60Material is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "multiply50":
                    if (multiplyBlend50Material != null)
                        layerImage.material = multiplyBlend50Material;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Multiply50 blend requested but multiplyBlend50Material is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "hardlight":
                    if (hardLightBlendMaterial != null)
                        layerImage.material = hardLightBlendMaterial;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Hard light blend requested but hardLightBlendMaterial is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "hardlight70":
                    if (hardLightBlend70Material != null)
                        layerImage.material = hardLightBlend70Material;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Hard light 70 blend requested but hardLightBlend70Material is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "hardlight80":
                    if (hardLightBlend80Material != null)
                        layerImage.material = hardLightBlend80Material;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Hard light 80 blend requested but hardLightBlend80Material is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "overlay":
                    if (overlayBlendMaterial != null)
                        layerImage.material = overlayBlendMaterial;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Overlay blend requested but overlayBlendMaterial is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "pinlight":
                    if (pinLightBlendMaterial != null)
                        layerImage.material = pinLightBlendMaterial;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Pin light blend requested but pinLightBlendMaterial is not assigned");
                        layerImage.material = null;
                    }
                    break;
                case "softlight":
                    if (softLightBlendMaterial != null)
                        layerImage.material = softLightBlendMaterial;
                    else
                    {
                        Log.W($"[AvatarDisplayNode] Soft light blend requested but softLightBlendMaterial is not assigned");
                        layerImage.material = null;
                    }
                    break;
                // "add" has no material of its own and renders with the default UI material, like
                // normal.
                case "add":
                    layerImage.material = null;
                    break;
                case "normal":
                default:
                    layerImage.material = null;
                    break;
            }

            layerImage.gameObject.SetActive(true);
        }
        else
        {
            // A failed load hides only this layer image and resets its material; other layers of
            // the same part are unaffected.
            layerImage.material = null;
            layerImage.gameObject.SetActive(false);
        }
    }
    
    // Loads are async. Reveal the avatar once every sprite it was assigned has arrived
    // (or failed), so it all appears together instead of popping in one layer at a time.
    private int pendingLoads = 0;
    /// <summary>
    /// Created or fetched lazily in UpdateAvatar; it stays null until the first non-empty update.
    /// </summary>
    private CanvasGroup canvasGroup;
    /// <summary>
    /// The &lt;= 0 test also covers completions that arrive after the count reached zero, for
    /// example from ApplyMultiLayerPart when OnPartTextureReady reruns it. Each such arrival
    /// re-applies the hide rules and keeps the avatar visible.
    /// </summary>
    private void OnPartLoadComplete()
    {
        pendingLoads--;
        if (pendingLoads <= 0)
        {
            // Re-apply post-load adjustments | async image loads can finish after the first pass
            HandleHatHidesHair();
            HandleBandanaHidesMouthAccessories();
            HandleHiddenCategories();
            if (canvasGroup != null)
                canvasGroup.alpha = 1f;
        }
    }

    /// <summary>
    /// Example: "neck_brace" with 2 becomes "neckbrace", then "Neckbrace", then "NeckbraceLayer2";
    /// "clothinglayer1" with 1 gives "Clothinglayer1Layer1". Only the first letter is upper-cased,
    /// so children must use exactly this casing. The category must keep at least one character
    /// after underscores are removed.
    /// </summary>
    private string GetLayerNodeName(string category, int layerIndex)
    {
        var categoryName = category.Replace("_", "");
        var prefix = char.ToUpper(categoryName[0]) + categoryName.Substring(1);
        return $"{prefix}Layer{layerIndex}";
    }
    
    /// <summary>
    /// Empties and deactivates direct child images but leaves the container's own active state and
    /// each image's enabled flag as they are. A null container is ignored.
    /// </summary>
    private void ClearContainerLayers(Transform container)
    {
        if (container == null) return;

        for (int i = 0; i < container.childCount; i++)
        {
            var image = container.GetChild(i).GetComponent<Image>();
            if (image != null)
            {
                image.sprite = null;
                image.material = null;
                image.gameObject.SetActive(false);
            }
        }
    }
    
    /// <summary>
    /// Callers pass only registered images, which are never null.
    /// </summary>
    private void ClearSingleSprite(Image sprite)
    {
        sprite.enabled = false;
        sprite.sprite = null;
        sprite.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Unlike ClearContainerLayers, this also disables each image and deactivates the container
    /// itself. Only direct children that carry an Image are touched.
    /// </summary>
    private void ClearMultiLayerContainer(Transform container)
    {
        foreach (Transform child in container)
        {
            var image = child.GetComponent<Image>();
            if (image != null)
            {
                image.enabled = false;
                image.sprite = null;
                image.gameObject.SetActive(false);
            }
        }
        container.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Same three passes as ClearDisplay but keeps currentAvatarData; Awake calls it while that
    /// dictionary is still empty.
    /// </summary>
    private void ClearAllLayers()
    {
        foreach (var sprite in singleSpriteNodes.Values)
        {
            ClearSingleSprite(sprite);
        }
        
        foreach (var container in multiLayerContainers.Values)
        {
            ClearMultiLayerContainer(container);
        }

        foreach (var back in backContainers.Values)
        {
            ClearMultiLayerContainer(back);
        }
    }
    
    /// <summary>
    /// Hair visibility is decided from the hat's database entry, not from whether the hat sprite
    /// loaded, so it gives the same answer before and after loads. With no hair part set, it does
    /// nothing.
    /// </summary>
    private void HandleHatHidesHair()
    {
        if (!multiLayerContainers.TryGetValue("hair", out Transform hairContainer))
            return;
        
        // Check hair array directly - doesn't depend on async hat sprite
        if (!currentAvatarData.TryGetValue("hair", out object hairIdObj) || string.IsNullOrEmpty(hairIdObj?.ToString())) return;

        // A hat that hides hair hides the whole hair container (front and back). Otherwise,
        // if the hat declares hidesHairRegions, only hair layers tagged with those regions
        // are hidden.
        bool hatHidesHair = false;
        System.Collections.Generic.HashSet<string> hiddenRegions = null;
        Transform backHairContainer = backContainers.TryGetValue("hair", out var bHair) ? bHair : null;
        if (currentAvatarData.TryGetValue("hat", out object hatIdObj))
        {
            string hatId = hatIdObj?.ToString();
            if (!string.IsNullOrEmpty(hatId))
            {
                var hatPartData = avatarPartsDatabase?.GetPartData(hatId);
                // A hat not in the database hides nothing. hidesHair wins over hidesHairRegions:
                // when both are set, the whole hair goes and regions are never checked.
                hatHidesHair = hatPartData != null && hatPartData.hidesHair;
                if (hatPartData != null && hatPartData.hidesHairRegions != null && hatPartData.hidesHairRegions.Length > 0)
                    hiddenRegions = new System.Collections.Generic.HashSet<string>(hatPartData.hidesHairRegions);
            }
        }

        if (hatHidesHair)
        {
            hairContainer.gameObject.SetActive(false);
            if (backHairContainer != null) backHairContainer.gameObject.SetActive(false);
            return;
        }

        // Re-activating here undoes a hide left by a previous hat; it happens even if no hair
        // sprite has arrived yet.
        hairContainer.gameObject.SetActive(true);
        if (backHairContainer != null) backHairContainer.gameObject.SetActive(true);

        if (hiddenRegions == null) return;

        // Region hiding needs the hair's own database entry to know each layer's region. Without
        // it, every hair layer stays as loaded.
        var hairPartData = avatarPartsDatabase?.GetPartData(hairIdObj.ToString());
        if (hairPartData == null) return;

        int layerCount = Mathf.Max(hairPartData.layerCount, 1);
        // Example: a hat hiding region "top", on hair whose three layers have regions top, side,
        // top, deactivates Layer1 and Layer3 while Layer2 stays. Layers use the same parent
        // resolution as loading, so back-positioned layers are found in the back container.
        for (int layerIndex = 1; layerIndex <= layerCount; layerIndex++)
        {
            var parent = ResolveLayerParent("hair", layerIndex, hairPartData, hairContainer);
            if (parent == null) continue;
            var layerNode = parent.Find(GetLayerNodeName("hair", layerIndex));
            if (layerNode == null) continue;
            if (!hiddenRegions.Contains(hairPartData.GetLayerRegion(layerIndex))) continue;
            layerNode.gameObject.SetActive(false);
        }
    }

    
    /// <summary>
    /// Only hides; nothing here re-shows a category, so visibility returns only through a later
    /// load or UpdateAvatar. Face and body ids are skipped as hiders, and every other key,
    /// including non-slot keys, is looked up as a part id.
    /// </summary>
    private void HandleHiddenCategories()
    {
        if (avatarPartsDatabase == null) return;

        foreach (var kvp in currentAvatarData)
        {
            var category = kvp.Key;
            if (category == "face" || category == "body") continue;

            string currentPartId = kvp.Value?.ToString();
            if (string.IsNullOrEmpty(currentPartId)) continue;

            var partData = avatarPartsDatabase.GetPartData(currentPartId);
            if (partData?.hidesCategories == null) continue;

            // A listed category is hidden in every map it appears in, so a back container goes
            // with its front one. Names that match no node are ignored.
            foreach (var hiddenCategory in partData.hidesCategories)
            {
                if (singleSpriteNodes.TryGetValue(hiddenCategory, out Image hiddenSprite))
                {
                    hiddenSprite.gameObject.SetActive(false);
                }
                if (multiLayerContainers.TryGetValue(hiddenCategory, out Transform hiddenContainer))
                {
                    hiddenContainer.gameObject.SetActive(false);
                }
                if (backContainers.TryGetValue(hiddenCategory, out Transform hiddenBackContainer))
                {
                    hiddenBackContainer.gameObject.SetActive(false);
                }
            }
        }
    }

    private void HandleBandanaHidesMouthAccessories()
    {
        // Only this exact neck_above_collar id hides mouth accessories. This check runs in
        // UpdateAvatar and again after loads finish.
        const string BANDANA_ITEM_ID = "S1neckabovecollar1";

        if (!currentAvatarData.ContainsKey("neck_above_collar"))
            return;

        string neckAboveCollarId = currentAvatarData["neck_above_collar"]?.ToString();
        if (string.IsNullOrEmpty(neckAboveCollarId))
            return;

        // The comparison is exact and case-sensitive. Only the image's object is deactivated; its
        // sprite stays assigned.
        if (neckAboveCollarId == BANDANA_ITEM_ID)
        {
            // Hide mouth_accessories when bandana is equipped
            if (singleSpriteNodes.ContainsKey("mouth_accessories"))
            {
                singleSpriteNodes["mouth_accessories"].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Handles the loader's OnPartLoaded event, which may report loads this node did not start, so
    /// only a non-null sprite for the part currently in that slot is applied. Single images take
    /// the sprite directly, with no blend or variant handling. Multi-layer parts are reloaded in
    /// full through ApplyMultiLayerPart, which clears and requests every layer again.
    /// </summary>
    private void OnPartTextureReady(string category, string partId, Sprite texture)
    {
        if (texture == null) return;
        if (!currentAvatarData.ContainsKey(category)) return;
        if (currentAvatarData[category]?.ToString() != partId) return;

        if (singleSpriteNodes.ContainsKey(category))
        {
            var sprite = singleSpriteNodes[category];
            sprite.sprite = texture;
            sprite.enabled = true;
            sprite.gameObject.SetActive(true);
        }
        else if (multiLayerContainers.ContainsKey(category))
        {
            ApplyMultiLayerPart(multiLayerContainers[category], category, partId);
        }
    }

    /// <summary>
    /// Rebuilds the display from currentAvatarData after the loader's cache is cleared, by feeding
    /// the stored data back through UpdateAvatar.
    /// </summary>
    private void OnCacheCleared()
    {
        if (currentAvatarData.Count > 0)
        {
            // The stored data already holds the expanded face and body; re-adding the character
            // makes ExpandCharacterSlot overwrite them from the database again. Example: stored
            // {"body": b, "hat": h} with character c and no face becomes {"body": b, "hat": h,
            // "character": c, "face_hidden": "true"}, which again yields body and hat and still no
            // face. Without a character, the stored face and body reload as plain parts.
            var dict = currentAvatarData.ToDictionary(k => k.Key, k => k.Value?.ToString());
            // The character is put back so per-character variants resolve as before, and a face
            // that was absent stays absent.
            if (!string.IsNullOrEmpty(currentCharacterId))
            {
                dict["character"] = currentCharacterId;
                if (!dict.ContainsKey("face")) dict[FACE_HIDDEN_KEY] = FACE_HIDDEN_VALUE;
            }
            UpdateAvatar(dict);
        }
    }

    /// <summary>
    /// Unity's event system calls this for a click on a raycast-target graphic of this object or
    /// its children; it only forwards the click to OnClicked.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        OnClicked?.Invoke();
    }
}
