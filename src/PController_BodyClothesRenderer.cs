/*
 * Shows, hides and colours a player model's body, clothing and face meshes from a customization
 * record, the suit equipment and the health state. OnEnable finds each named child piece and keeps
 * a material for it; LatePerform works out each frame whether any equipped item carries the suit
 * tag and whether hp is above zero. It calls Apply only when one of those inputs, the mouth flag
 * or the networked customization differs from what it last applied. Apply picks which variant of
 * each piece is active and writes the chosen colours into the kept materials.
 */
using System.Linq;
using UnityEngine;

public class PController_BodyClothesRenderer : PController
{
    /// <summary>
    /// When true, Apply hides both beard variants; LatePerform compares it with lastHideMouth, so
    /// changing it at runtime is picked up on the next frame.
    /// </summary>
    public bool hideMouth;
    /// <summary>
    /// Used when the manager's networked customization is null; if this is null too, Apply only
    /// toggles the suit.
    /// </summary>
    public PlayerCustomizationInfo defaultCustomization;
    private P_PlayerInvController playerInv;
    private bool forceRefresh;
    /// <summary>
    /// These hold the inputs of the last Apply made by LatePerform; they start as false and null,
    /// which could equal a first frame's real inputs, so forceRefresh is needed to guarantee the
    /// first Apply.
    /// </summary>
    private bool lastWearingSuit;
    private bool lastHideMouth;
    private bool lastAlive;
    private PlayerCustomizationInfo lastCustomization;
    /// <summary>
    /// Overwritten by the name lookups in OnEnable, so values assigned in the inspector do not
    /// survive enabling.
    /// </summary>
    [HideInInspector]
    public Transform beard1;
    [HideInInspector]
    public Transform beard2;
    [HideInInspector]
    public Transform suit;
    [HideInInspector]
    public Transform eyebrows;
    [HideInInspector]
    public Transform eyes1;
    [HideInInspector]
    public Transform eyes2;
    [HideInInspector]
    public Transform eyesDead;
    [HideInInspector]
    public Transform glasses1;
    [HideInInspector]
    public Transform glasses2;
    [HideInInspector]
    public Transform hair1;
    [HideInInspector]
    public Transform hair2;
    [HideInInspector]
    public Transform pants1;
    [HideInInspector]
    public Transform pants2;
    [HideInInspector]
    public Transform shirt1;
    [HideInInspector]
    public Transform shirt2;
    [HideInInspector]
    public Transform bodyArms;
    [HideInInspector]
    public Transform bodyLegs;
    [HideInInspector]
    public Transform bodyTorso;
    [HideInInspector]
    public Transform bodyHead;
    /// <summary>
    /// Replaced in OnEnable by element 0 of each piece's GetClonedChildMaterials result; Apply
    /// recolours only these, so any other materials in that result keep their colour.
    /// </summary>
    public Material beard1Mat;
    public Material beard2Mat;
    public Material suitMat;
    public Material eyebrowsMat;
    public Material eyes1Mat;
    public Material eyes2Mat;
    public Material eyesDeadMat;
    public Material glasses1Mat;
    public Material glasses2Mat;
    public Material hair1Mat;
    public Material hair2Mat;
    public Material pants1Mat;
    public Material pants2Mat;
    public Material shirt1Mat;
    public Material shirt2Mat;
    public Material bodyArmsMat;
    public Material bodyLegsMat;
    public Material bodyTorsoMat;
    public Material bodyHeadMat;

    void OnEnable()
    {
        playerInv = GetComponent<P_PlayerInvController>();
        forceRefresh = true;
        // Without a manager the pieces are looked up directly under this transform; with one,
        // under the child named "character". Transform.Find returns null for a missing name, so
        // every name below must exist or the following .gameObject access throws.
        var characterPiecesParent = mgr == null ? transform : transform.Find("character");
        beard1 = characterPiecesParent.Find("beard_01");
        beard1Mat = beard1.gameObject.GetClonedChildMaterials()[0];
        beard2 = characterPiecesParent.Find("beard_02");
        beard2Mat = beard2.gameObject.GetClonedChildMaterials()[0];
        suit = characterPiecesParent.Find("dive_suit");
        suitMat = suit.gameObject.GetClonedChildMaterials()[0];
        eyebrows = characterPiecesParent.Find("eyebrows");
        eyebrowsMat = eyebrows.gameObject.GetClonedChildMaterials()[0];
        eyes1 = characterPiecesParent.Find("eyes_01");
        eyes1Mat = eyes1.gameObject.GetClonedChildMaterials()[0];
        eyes2 = characterPiecesParent.Find("eyes_02");
        eyes2Mat = eyes2.gameObject.GetClonedChildMaterials()[0];
        eyesDead = characterPiecesParent.Find("eyes_dead");
        eyesDeadMat = eyesDead.gameObject.GetClonedChildMaterials()[0];
        glasses1 = characterPiecesParent.Find("glasses_01");
        glasses1Mat = glasses1.gameObject.GetClonedChildMaterials()[0];
        glasses2 = characterPiecesParent.Find("glasses_02");
        glasses2Mat = glasses2.gameObject.GetClonedChildMaterials()[0];
        hair1 = characterPiecesParent.Find("hair_01");
        hair1Mat = hair1.gameObject.GetClonedChildMaterials()[0];
        hair2 = characterPiecesParent.Find("hair_02");
        hair2Mat = hair2.gameObject.GetClonedChildMaterials()[0];
        pants1 = characterPiecesParent.Find("pants_01");
        pants1Mat = pants1.gameObject.GetClonedChildMaterials()[0];
        // The pants2 slot is filled from the child named "shorts_01", so pantsType 1 shows that
        // mesh.
        pants2 = characterPiecesParent.Find("shorts_01");
        pants2Mat = pants2.gameObject.GetClonedChildMaterials()[0];
        shirt1 = characterPiecesParent.Find("shirt_01");
        shirt1Mat = shirt1.gameObject.GetClonedChildMaterials()[0];
        shirt2 = characterPiecesParent.Find("shirt_02");
        shirt2Mat = shirt2.gameObject.GetClonedChildMaterials()[0];
        bodyArms = characterPiecesParent.Find("body_arms");
        bodyArmsMat = bodyArms.gameObject.GetClonedChildMaterials()[0];
        bodyLegs = characterPiecesParent.Find("body_legs");
        bodyLegsMat = bodyLegs.gameObject.GetClonedChildMaterials()[0];
        bodyTorso = characterPiecesParent.Find("body_torso");
        bodyTorsoMat = bodyTorso.gameObject.GetClonedChildMaterials()[0];
        bodyHead = characterPiecesParent.Find("body_head");
        bodyHeadMat = bodyHead.gameObject.GetClonedChildMaterials()[0];
    }

    public override bool ShouldRun()
    {
        return true;
    }

    public override void LatePerform()
    {
        var wearingSuit = false;
        // If playerInv, equipment or data is null the lifted comparison is false and the loop
        // never runs, leaving wearingSuit false; the == true test below turns a null item,
        // definition or tag chain into false.
        for (int i = 0; i < playerInv?.equipment?.data?.slotCount; i++)
            if (playerInv.equipment[i]?.def?.tags.Contains(ItemDefinition.TAG_EQUIP_SUIT) == true)
                wearingSuit = true;
        // hp of exactly 0 counts as dead; unlike Apply, this reads mgr without null checks, so
        // LatePerform needs a manager.
        var isAlive = mgr.health.hp.Value > 0;
        // Rebuilds only when suit, mouth, life state, the networked customization or the first
        // frame after enable changes, since Apply sets every piece's active state and colour each
        // time.
        if (!forceRefresh && wearingSuit == lastWearingSuit && hideMouth == lastHideMouth && isAlive == lastAlive && mgr.playerCustomization?.Value == lastCustomization)
            return;
        forceRefresh = false;
        lastWearingSuit = wearingSuit;
        lastHideMouth = hideMouth;
        lastAlive = isAlive;
        // The raw networked value is stored, possibly null, not the default fallback, so the
        // comparison above keeps matching while no customization exists.
        lastCustomization = mgr.playerCustomization?.Value;
        // Example: with no networked customization, defaultCustomization is applied; once a value
        // arrives the comparison above fails and that value is applied instead.
        Apply(mgr.playerCustomization?.Value ?? defaultCustomization, wearingSuit);
    }

    public void Apply(PlayerCustomizationInfo looks, bool wearingSuit)
    {
        // Done before the null check so the suit still follows the equipment when no customization
        // exists; every other piece then keeps its current state.
        suit.gameObject.SetActive(wearingSuit);
        if (looks == null)
            return;
        // The lifted comparison is false when mgr, health or hp is null, so live eyes show without
        // a manager; hp 0 or -5 gives dead eyes, hp 1 live ones.
        var showLiveEyes = !(mgr?.health?.hp?.Value <= 0);
        // Types 0 and 1 pick one of two meshes; any other beardType, or hideMouth, leaves both
        // beards hidden.
        beard1.gameObject.SetActive(looks.beardType == 0 && !hideMouth);
        beard2.gameObject.SetActive(looks.beardType == 1 && !hideMouth);
        beard2Mat.color = beard1Mat.color = looks.beardColor;
        eyes1.gameObject.SetActive(looks.eyeType == 0 && showLiveEyes);
        eyes2.gameObject.SetActive(looks.eyeType == 1 && showLiveEyes);
        // Dead eyes replace both live variants whatever the eyeType, and take the same eye colour.
        eyesDead.gameObject.SetActive(!showLiveEyes);
        eyes1Mat.color = eyes2Mat.color = eyesDeadMat.color = looks.eyeColor;
        // Glasses count from 1: glassesType 0, or any value other than 1 or 2, shows none.
        glasses1.gameObject.SetActive(looks.glassesType == 1);
        glasses2.gameObject.SetActive(looks.glassesType == 2);
        glasses1Mat.color = glasses2Mat.color = looks.glassesColor;
        // While the suit is worn, hair, pants and shirt variants are all hidden regardless of
        // their type.
        hair1.gameObject.SetActive(looks.hairType == 0 && !wearingSuit);
        hair2.gameObject.SetActive(looks.hairType == 1 && !wearingSuit);
        // Eyebrows are never toggled here; they only take the hair colour.
        eyebrowsMat.color = hair1Mat.color = hair2Mat.color = looks.hairColor;
        pants1.gameObject.SetActive(looks.pantsType == 0 && !wearingSuit);
        pants2.gameObject.SetActive(looks.pantsType == 1 && !wearingSuit);
        pants1Mat.color = pants2Mat.color = looks.pantsColor;
        shirt1.gameObject.SetActive(looks.shirtType == 0 && !wearingSuit);
        shirt2.gameObject.SetActive(looks.shirtType == 1 && !wearingSuit);
        shirt1Mat.color = shirt2Mat.color = looks.shirtColor;
        // The four body parts are never hidden here, only given the skin colour.
        bodyArmsMat.color = bodyLegsMat.color = bodyTorsoMat.color = bodyHeadMat.color = looks.skinColor;
    }
}
