// Stand-in for the game's player as far as building goes: the tool in hand and its build table,
// the placement ghost made without network data and its status, the hover piece, placing a piece
// (its IPlaced components told), messages, unique keys and custom data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace }

    public static Player m_localPlayer;
    public float m_maxPlaceDistance = 8f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Transform m_eye;

    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private Piece m_ghostOf;
    private GameObject m_placementMarkerInstance;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private Piece m_hoveringPiece;
    private int m_placeRotation;
    private float m_placeRotationDegrees = 22.5f;
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private ItemDrop.ItemData m_rightItem;
    private readonly int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

    internal PieceTable BuildPieces => m_buildPieces;

    private void Awake()
    {
        m_localPlayer = this;
        m_placementMarkerInstance = new GameObject("placemarker");
        m_placementMarkerInstance.SetActive(false);
    }

    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public bool InPlaceMode() => m_buildPieces;
    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public void Message(MessageHud.MessageType type, string msg) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg); }
    public static bool IsPlacementGhost(GameObject go) => m_localPlayer && m_localPlayer.m_placementGhost && m_localPlayer.m_placementGhost == go;

    /// <summary>Takes the item in hand; a tool with a build table puts the player in place mode.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        m_buildPieces = item?.m_shared.m_buildPieces;
        if (m_placementGhost) { Destroy(m_placementGhost); m_placementGhost = null; }
        UpdateAvailablePiecesList();
    }

    public void UpdateAvailablePiecesList()
    {
        // knownRecipes is passed as null, so every enabled piece is listed. The game passes the
        // player's known recipes.
        if (m_buildPieces) m_buildPieces.UpdateAvailable(null, this, false, false);
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        if (!InPlaceMode())
        {
            if (m_placementGhost) m_placementGhost.SetActive(false);
            return;
        }
        if (!TakeInput()) return;
        UpdatePlacementGhost(false);
        UpdateWearNTearHover();
        if (ZInput.GetButtonDown("Attack"))
        {
            Piece piece = GetSelectedPiece();
            if (piece) TryPlacePiece(piece);
        }
    }

    // no input while a menu is up
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Hud.IsPieceSelectionVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (!selected)
        {
            if (m_placementGhost) m_placementGhost.SetActive(false);
            m_placementMarkerInstance.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (!m_placementGhost || m_ghostOf != selected) SetupPlacementGhost(selected);
        Transform cam = GameCamera.instance.transform;
        // The ray reaches 50 m and m_maxPlaceDistance is never read. The game limits placement to
        // the player's place distance.
        if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_placeRayMask, QueryTriggerInteraction.Ignore))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.position = hit.point;
            m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
            m_placementMarkerInstance.SetActive(true);
            m_placementMarkerInstance.transform.position = hit.point;
            m_placementStatus = Location.IsInsideNoBuildLocation(hit.point) ? PlacementStatus.NoBuildZone
                : !PrivateArea.CheckAccess(hit.point, 0f, false, false) ? PlacementStatus.PrivateZone
                : PlacementStatus.Valid;
        }
        else
        {
            m_placementGhost.SetActive(false);
            m_placementMarkerInstance.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
        }
    }

    private void SetupPlacementGhost(Piece selected)
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(selected.gameObject);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = selected.gameObject.name;
        m_ghostOf = selected;
    }

    // the piece the eye rests on, whose support colours the game would show
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWearNTearHover()
    {
        m_hoveringPiece = null;
        Transform cam = GameCamera.instance.transform;
        if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_placeRayMask, QueryTriggerInteraction.Ignore))
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus == PlacementStatus.NoBuildZone) Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
        if (m_placementStatus == PlacementStatus.PrivateZone) Message(MessageHud.MessageType.Center, "$msg_privatezone");
        if (m_placementStatus != PlacementStatus.Valid || !m_placementGhost) return false;
        // No resources are checked or taken here. The game requires and consumes the piece's
        // resources unless placement cost is off.
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }

    private void PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        GameObject placed = Instantiate(piece.gameObject, position, rotation);
        placed.name = piece.gameObject.name;
        foreach (IPlaced p in placed.GetComponentsInChildren<IPlaced>()) p.OnPlaced();
    }
}
