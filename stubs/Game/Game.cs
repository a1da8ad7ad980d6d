// Stand-in for the game's own classes (Lethal Company's Assembly-CSharp): players, grabbable items
// and their Item asset, scan nodes, terminal nodes, the round and HUD singletons, input settings
// and enemies. Only the fields and calls the plugin and the example's round use, with the game's
// rules for health, death, held and pocketed items and enemy hits.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public bool isPlayerDead, isPlayerControlled, inTerminalMenu, isTypingChat;
        public ulong actualClientId;
        public int health = 100;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel;
        public Animator playerBodyAnimator;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;

        /// <summary>Lowers health; at 0 the player dies.</summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0) KillPlayer(Vector3.zero);
        }

        public void KillPlayer(Vector3 bodyVelocity)
        {
            if (isPlayerDead) return;
            health = 0; isPlayerDead = true; isPlayerControlled = false;
        }
    }
}

public enum CauseOfDeath { Unknown = 0, Bludgeoning = 1, Gravity = 2, Blast = 3 }

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap, holdButtonUse, requiresBattery, automaticallySetUsingPower, disallowUtilitySlot, isDefensiveWeapon,
        twoHanded, twoHandedAnimation, itemSpawnsOnGround, canBeGrabbedBeforeGameStart, isConductiveMetal;
    public float batteryUsage, weight = 1f, verticalOffset;
    public AudioClip grabSFX, dropSFX, pocketSFX;
    public int minValue, maxValue;
    public Vector3 restingRotation;
    public string grabAnim;
    public string[] toolTips;
    public Sprite itemIcon;
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
}

public class ScanNodeProperties : MonoBehaviour
{
    public int nodeType, minRange, maxRange, creatureScanID;
    public string headerText, subText;
    public bool requiresLineOfSight;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, isHeld, isPocketed, isInFactory, grabbableToEnemies;
    public PlayerControllerB playerHeldBy;
    public MeshRenderer mainObjectRenderer;

    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void LateUpdate() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    /// <summary>Switched to in the holder's hand: shown again and no longer pocketed.</summary>
    public virtual void EquipItem() { isPocketed = false; EnableItemMeshes(true); }
    /// <summary>Switched away from: kept in its slot, pocketed and hidden.</summary>
    public virtual void PocketItem() { isPocketed = true; EnableItemMeshes(false); }
    /// <summary>Dropped: no longer held by anyone.</summary>
    public virtual void DiscardItem() { isHeld = false; isPocketed = false; playerHeldBy = null; }
    /// <summary>Turns the item's mesh renderers, its children's included, on or off.</summary>
    public void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = enable;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public Image[] itemSlotIcons = new Image[0];
    public Image itemOnlySlotIcon;
    void Awake() => Instance = this;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;
    void Awake() => Instance = this;
}

public class EnemyAI : NetworkBehaviour
{
    public int enemyHP = 3;
    public bool isEnemyDead;

    /// <summary>A hit lowers HP by its force; at 0 the enemy dies.</summary>
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0) isEnemyDead = true;
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}
