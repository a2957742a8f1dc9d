// Stand-in of the game's world pieces: VisEquipment (the held items' hashes and the instances it attaches to
// the hands), Projectile.FindHitObject, Vagon (a cart), Utils.FindChild and GameCamera.
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    private string m_rightItem = "", m_leftItem = "";
    private int m_currentRightItemHash, m_currentLeftItemHash;
    private GameObject m_rightItemInstance, m_leftItemInstance;

    public void SetRightItem(string name) => m_rightItem = name ?? "";
    public void SetLeftItem(string name) => m_leftItem = name ?? "";

    private void Update() => UpdateEquipmentVisuals();

    /// <summary>A changed item hash replaces the hand's instance with the new item's attach child.</summary>
    private void UpdateEquipmentVisuals()
    {
        int right = m_rightItem.Length > 0 ? m_rightItem.GetStableHashCode() : 0;
        if (right != m_currentRightItemHash)
        {
            if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
            m_currentRightItemHash = right;
            m_rightItemInstance = right != 0 ? AttachItem(right, m_rightHand) : null;
        }
        int left = m_leftItem.Length > 0 ? m_leftItem.GetStableHashCode() : 0;
        if (left != m_currentLeftItemHash)
        {
            if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
            m_currentLeftItemHash = left;
            m_leftItemInstance = left != 0 ? AttachItem(left, m_leftHand) : null;
        }
    }

    /// <summary>A skinned item ("attach_skin") follows the body; any other's "attach" child sits in the hand.</summary>
    private GameObject AttachItem(int hash, Transform joint)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null) return null;
        var skin = prefab.transform.Find("attach_skin");
        var attach = skin ?? prefab.transform.Find("attach");
        if (attach == null) return null;
        var instance = Instantiate(attach.gameObject, skin != null ? transform : joint);
        // A skinned item is bound to this body's bones of the same names.
        foreach (var r in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            r.bones = System.Array.ConvertAll(r.bones, b => b != null ? Utils.FindChild(transform, b.name) ?? b : null);
        instance.SetActive(true);
        return instance;
    }
}

public class Projectile : MonoBehaviour
{
    /// <summary>The object a collider's hit counts against: its destructible or character owner, else its body.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        var destructible = collider.GetComponentInParent<IDestructible>();
        if (destructible is Component d) return d.gameObject;
        var character = collider.GetComponentInParent<Character>();
        if (character != null) return character.gameObject;
        var body = collider.attachedRigidbody;
        return body != null ? body.gameObject : collider.gameObject;
    }
}

public class Vagon : MonoBehaviour
{
    public Character m_attachedTo;

    public bool IsAttached(Character character) => m_attachedTo != null && m_attachedTo == character;
}

public class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    /// <summary>The first transform below aParent with the name.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var queue = new System.Collections.Generic.List<Transform> { aParent };
        while (queue.Count > 0)
        {
            var t = queue[0];
            queue.RemoveAt(0);
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (child.gameObject.name == aName) return child;
                if (searchType == IterativeSearchType.DepthFirst)
                {
                    var deep = FindChild(child, aName, searchType);
                    if (deep != null) return deep;
                }
                else queue.Add(child);
            }
        }
        return null;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public bool m_freeFly;
    private bool m_cameraShakeEnabled = true;

    private void Awake() => instance = this;

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    /// <summary>Behind the local player, along its look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        var p = Player.m_localPlayer;
        if (p == null || m_freeFly) return;
        transform.position = p.transform.position + Vector3.up * 2f - p.GetLookDir() * m_distance;
        transform.rotation = Quaternion.LookRotation(p.GetLookDir());
    }
}
