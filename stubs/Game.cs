// Stand-in for the game that loads the plug-in, which can't be had here: characters that fall
// onto the ground, die, leave a skeleton, pass out, turn into mushroom zombies and are revived;
// statuses, the inventory, items, the interaction hold, the GUI manager, the message log and the
// scenes. Each rule is the game's plainest one, written from what the plug-in expects of it.
// When the last player who isn't a bot dies, the run ends: the game shows its end of run for a few
// seconds (EndOfRunSeconds) and then goes back to the Airport.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        private readonly bool some;
        private readonly T value;
        private Optionable(T value) { some = true; this.value = value; }
        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T>(value);
        public bool IsSome => some;
        public T Value => value;
    }
}

namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public float totalTime;
        internal float timeElapsed;
    }

    public class Affliction_Invincibility : Affliction { }
}

public static class CharacterStats
{
    public static float unitsToMeters = 1f;
}

public class LocalizedText : MonoBehaviour
{
    public enum Language { English, French, German, Japanese, SimplifiedChinese, TraditionalChinese }
    public static Language CURRENT_LANGUAGE = Language.English;
}

public class CharacterData
{
    public bool dead, passedOut, fullyPassedOut, isGrounded, isClimbing, zombified;
    public float groundedFor;
    private bool isInvincible;
    internal bool Invincible { get => isInvincible; set => isInvincible = value; }
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterItems items;
}

public class Character : MonoBehaviourPun
{
    public const KeyCode InteractKey = KeyCode.E;
    private const float Reach = 4f, FallSpeed = 15f, DieAfterLying = 10f, WakeAfterInstant = 3f, TurnSeconds = 3f, EndOfRunSeconds = 4f;
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public Player player;
    public bool isBot;
    // The hovered interactible's text, and how long interact has been held on it.
    public string interactionText = "";
    internal float interactHold;
    private float wakeAt, lyingFull;

    public bool IsLocal => photonView.IsMine;
    public string characterName => photonView.Owner.NickName;
    public Vector3 Center => transform.position + Vector3.up;

    internal static Character Spawn(Photon.Realtime.Player owner, Vector3 at)
    {
        GameObject go = new GameObject("Character [" + owner.NickName + "]");
        go.transform.position = at;
        go.AddComponent<PhotonView>().Register(owner);
        Character c = go.AddComponent<Character>();
        c.player = go.AddComponent<Player>();
        c.refs.afflictions = go.AddComponent<CharacterAfflictions>();
        c.refs.items = go.AddComponent<CharacterItems>();
        AllCharacters.Add(c);
        if (owner.IsLocal) localCharacter = c;
        return c;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    private void Update()
    {
        if (data.dead) return;
        Fall();
        if (data.passedOut) Lie();
        else if (refs.afflictions.statusSum >= 1f) PassOut(0f);
        if (IsLocal && !data.dead) Interact();
    }

    private void Fall()
    {
        float drop = float.PositiveInfinity;
        if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 10000f,
                LayerMask.GetMask("Default", "Terrain", "Map"), QueryTriggerInteraction.Ignore))
            drop = hit.distance - 0.5f;
        bool grounded = drop <= 0.01f;
        if (!grounded) transform.position += Vector3.down * Math.Min(drop, FallSpeed * Time.deltaTime);
        data.groundedFor = grounded && data.isGrounded ? data.groundedFor + Time.deltaTime : 0f;
        data.isGrounded = grounded;
    }

    // Lying passed out: a full bar for a while kills, a bar no longer full wakes.
    private void Lie()
    {
        bool full = refs.afflictions.statusSum >= 1f;
        lyingFull = full ? lyingFull + Time.deltaTime : 0f;
        if (lyingFull >= DieAfterLying) RPCA_Die();
        else if (!full && Time.time >= wakeAt) UnPassOutDone();
    }

    public void PassOutInstantly() => PassOut(WakeAfterInstant);

    private void PassOut(float wakeAfter)
    {
        data.passedOut = data.fullyPassedOut = true;
        wakeAt = Time.time + wakeAfter;
        lyingFull = 0f;
        PassOutDone();

        void PassOutDone() => refs.items.DropAllItems(false);
    }

    public void UnPassOutDone() => data.passedOut = data.fullyPassedOut = false;

    // The nearest skeleton within reach is hovered, unless the GUI blocks input; holding interact
    // on it builds up until its interact time, then the cast finishes.
    private void Interact()
    {
        Skelleton hovered = null;
        if (GUIManager.instance == null || !GUIManager.instance.windowBlockingInput)
            hovered = FindObjectsByType<Skelleton>(FindObjectsSortMode.None)
                .Where(s => Vector3.Distance(Center, s.hip.position) <= Reach)
                .OrderBy(s => Vector3.Distance(Center, s.hip.position)).FirstOrDefault();
        interactionText = hovered != null ? hovered.GetInteractionText() : "";
        if (hovered == null || !Input.GetKey(InteractKey) || !hovered.IsInteractible(this))
        {
            interactHold = 0f;
            return;
        }
        interactHold += Time.deltaTime;
        if (interactHold >= hovered.GetInteractTime(this)) hovered.Interact_CastFinished(this);
    }

    [PunRPC]
    public void RPCA_Die()
    {
        if (data.dead) return;
        DropAllAndDie();
        new GameObject("Skelleton").AddComponent<Skelleton>().SpawnSkelly(this);
        CheckEndGame();
    }

    [PunRPC]
    public void RPCA_Zombify() => StartCoroutine(Turn());

    private IEnumerator Turn()
    {
        yield return new WaitForSeconds(TurnSeconds);
        if (!data.dead) FinishZombifying();
    }

    public void FinishZombifying()
    {
        DropAllAndDie();
        data.zombified = true;
        MushroomZombie.Spawn(this);
        CheckEndGame();
    }

    // Death and the end of turning alike: the hands empty, everything falls, and he is dead.
    private void DropAllAndDie()
    {
        refs.items.EquipSlot(Optionable<byte>.None);
        refs.items.DropAllItems(true);
        data.dead = true;
        data.passedOut = data.fullyPassedOut = false;
    }

    [PunRPC]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int spawnIndex)
    {
        data.dead = data.zombified = data.passedOut = data.fullyPassedOut = false;
        refs.afflictions.ClearAllStatus();
        if (applyStatus) refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f);
        transform.position = position;
        data.isGrounded = false;
        data.groundedFor = 0f;
    }

    // When every character that isn't a bot is dead, the run ends back at the Airport a few
    // seconds later.
    public void CheckEndGame()
    {
        if (AllCharacters.All(c => c.isBot || c.data.dead)) StartCoroutine(EndOfRun());
    }

    private IEnumerator EndOfRun()
    {
        yield return new WaitForSeconds(EndOfRunSeconds);
        SceneManager.LoadScene("Airport");
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Hunger, Poison }
    private readonly float[] statuses = new float[2];
    private readonly List<Affliction> afflictions = new List<Affliction>();

    public float statusSum => statuses.Sum();
    private CharacterData Data => GetComponent<Character>().data;

    public void AddStatus(STATUSTYPE type, float amount)
    {
        if (type == STATUSTYPE.Poison && Data.Invincible) return;
        statuses[(int)type] = Math.Clamp(statuses[(int)type] + amount, 0f, 1f);
    }

    internal void ClearAllStatus() => Array.Clear(statuses, 0, statuses.Length);

    public void AddAffliction(Affliction affliction, bool fromRPC)
    {
        afflictions.Add(affliction);
        KeepInvincible();
    }

    private void Update()
    {
        foreach (Affliction a in afflictions) a.timeElapsed += Time.deltaTime;
        afflictions.RemoveAll(a => a.timeElapsed >= a.totalTime);
        KeepInvincible();
    }

    // Invincible while an invincibility affliction lasts.
    private void KeepInvincible() => Data.Invincible = afflictions.OfType<Affliction_Invincibility>().Any();
}

// The inventory: three pockets, slot 3 the backpack, slot 250 the hands for an item with no pocket.
public class Player : MonoBehaviour
{
    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };
    private readonly ItemSlot backpackSlot = new ItemSlot(), handSlot = new ItemSlot();

    public ItemSlot GetItemSlot(byte slotID) =>
        slotID < 3 ? itemSlots[slotID] : slotID == 3 ? backpackSlot : slotID == 250 ? handSlot : null;

    public void EmptySlot(Optionable<byte> slot, bool sync)
    {
        if (slot.IsSome) GetItemSlot(slot.Value).prefab = null;
    }
}

public class ItemSlot
{
    internal Item prefab;
    public bool IsEmpty() => prefab == null;
    public string GetPrefabName() => prefab != null ? prefab.gameObject.name : "";
}

public class CharacterItems : MonoBehaviour
{
    private static readonly byte[] Pockets = { 0, 1, 2, 250 };
    private Character character;
    private PhotonView photonView;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;

    private void Awake()
    {
        character = GetComponent<Character>();
        photonView = GetComponent<PhotonView>();
    }

    internal ItemSlot Held => currentSelectedSlot.IsSome ? character.player.GetItemSlot(currentSelectedSlot.Value) : null;

    // An item held in slot 250 falls to the ground when the hands switch away from it.
    public void EquipSlot(Optionable<byte> slotID)
    {
        bool fromHands = currentSelectedSlot.IsSome && currentSelectedSlot.Value == 250;
        if (fromHands && !(slotID.IsSome && slotID.Value == 250)) Drop(250, character.Center + Vector3.forward);
        currentSelectedSlot = slotID;
    }

    public void DropAllItems(bool includeBackpack)
    {
        foreach (byte slot in includeBackpack ? Pockets.Append((byte)3) : Pockets)
            Drop(slot, character.Center + Vector3.right * (0.5f * (slot % 4 + 1)));
        currentSelectedSlot = Optionable<byte>.None;
    }

    [PunRPC]
    public void EquipSlotRpc(int slotID, int objectViewID) =>
        currentSelectedSlot = slotID < 0 ? Optionable<byte>.None : Optionable<byte>.Some((byte)slotID);

    [PunRPC]
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition) => Drop(slotID, spawnPosition);

    // Into the first free pocket, else into the hands, held.
    [PunRPC]
    public void RPC_SpawnItemInHandMaster(string itemName)
    {
        Item prefab = ItemDatabase.Instance.itemLookup.Values.FirstOrDefault(i => i.gameObject.name == itemName);
        if (prefab == null) return;
        ItemSlot pocket = character.player.itemSlots.FirstOrDefault(s => s.IsEmpty());
        if (pocket != null) { pocket.prefab = prefab; return; }
        Drop(250, character.Center + Vector3.forward);
        character.player.GetItemSlot(250).prefab = prefab;
        currentSelectedSlot = Optionable<byte>.Some(250);
    }

    private void Drop(byte slotID, Vector3 at)
    {
        ItemSlot slot = character.player.GetItemSlot(slotID);
        if (slot.IsEmpty()) return;
        GameObject go = PhotonNetwork.Instantiate("0_Items/" + slot.GetPrefabName(), at, Quaternion.identity);
        go.GetComponent<Item>().itemState = ItemState.Ground;
        slot.prefab = null;
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) currentSelectedSlot = Optionable<byte>.None;
    }
}

public enum ItemState { Ground, Held, InBackpack }

public class ItemUIData
{
    public bool canPocket = true;
}

public class Item : MonoBehaviourPun
{
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemState itemState;
}

public class Backpack : Item
{
    // Onto that character's back, gone from the ground.
    public void Wear(Character character)
    {
        ItemSlot back = character.player.GetItemSlot(3);
        if (!back.IsEmpty()) return;
        back.prefab = ItemDatabase.Instance.itemLookup[itemID];
        Destroy(gameObject);
    }
}

public class ItemDatabase : MonoBehaviour
{
    internal static readonly List<Item> prefabs = new List<Item>();
    public static ItemDatabase Instance { get; private set; }
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    private void Awake()
    {
        Instance = this;
        foreach (Item item in prefabs) itemLookup[item.itemID] = item;
    }
}

public class Skelleton : MonoBehaviour
{
    private Character spawnedFromCharacter;
    public Transform hip;

    // Lies down at the target's body.
    public void SpawnSkelly(Character target)
    {
        spawnedFromCharacter = target;
        transform.position = target.transform.position;
        hip = new GameObject("Hip").transform;
        hip.SetParent(transform, false);
        hip.localPosition = Vector3.up * 0.3f;
        gameObject.layer = LayerMask.NameToLayer("Character");
        BoxCollider body = gameObject.AddComponent<BoxCollider>();
        body.center = Vector3.up * 0.3f;
        body.size = new Vector3(0.6f, 0.4f, 1.6f);
    }

    private bool CharacterHasBook(Character character)
    {
        ItemSlot held = character != null ? character.refs.items.Held : null;
        return held != null && held.GetPrefabName() == "BookOfBones";
    }

    public bool IsInteractible(Character interactor) => CharacterHasBook(interactor);
    public bool IsConstantlyInteractable(Character interactor) => CharacterHasBook(interactor);
    public float GetInteractTime(Character interactor) => 5f;
    public string GetInteractionText() => "Use the Book of Bones";

    // The book is used up and the owner revived at the skeleton.
    public void Interact_CastFinished(Character interactor)
    {
        Optionable<byte> book = interactor.refs.items.currentSelectedSlot;
        interactor.refs.items.currentSelectedSlot = Optionable<byte>.None;
        interactor.player.EmptySlot(book, true);
        spawnedFromCharacter.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, hip.position + Vector3.up, true, -1);
        ReleaseInteract(interactor);
    }

    public void ReleaseInteract(Character interactor) => interactor.interactHold = 0f;
}

public class MushroomZombie : MonoBehaviour
{
    private Character spawnedFromCharacter;

    internal static void Spawn(Character from)
    {
        GameObject go = new GameObject("MushroomZombie");
        go.transform.position = from.transform.position;
        go.AddComponent<MushroomZombie>().spawnedFromCharacter = from;
    }
}

public class Campfire : MonoBehaviour
{
    public bool Lit;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    private GameObject pauseMenu;
    public bool wheelActive { get; set; }
    public bool windowShowingCursor { get; private set; }
    public bool windowBlockingInput { get; private set; }

    private void Awake()
    {
        instance = this;
        pauseMenu = new GameObject("PauseMenu", typeof(RectTransform));
        pauseMenu.transform.SetParent(transform, false);
        pauseMenu.SetActive(false);
        RectTransform resume = (RectTransform)new GameObject("UI_MainMenuButton_Resume", typeof(RectTransform), typeof(Button)).transform;
        resume.SetParent(pauseMenu.transform, false);
        resume.sizeDelta = new Vector2(400f, 80f);
        foreach (string piece in new[] { "Panel", "Border", "Glow" })
            new GameObject(piece, typeof(RectTransform), typeof(Image)).transform.SetParent(resume, false);
        TextMeshProUGUI label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(resume, false);
        label.text = "Resume";
        label.font = GameWorld.font;
    }

    private void Update()
    {
        UpdateWindowStatus();
        Cursor.visible = windowShowingCursor;
        Cursor.lockState = windowShowingCursor ? CursorLockMode.None : CursorLockMode.Locked;
    }

    public void UpdateWindowStatus() => windowShowingCursor = windowBlockingInput = pauseMenu.activeSelf;

    internal void ShowPauseMenu(bool open) => pauseMenu.SetActive(open);
}

public class PlayerConnectionLog : MonoBehaviour
{
    public List<string> messages = new List<string>();

    private void AddMessage(string message)
    {
        messages.Add(message);
        Debug.Log("[Message log] " + message);
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    private void Awake() => instance = this;

    // Follows the local character's head.
    private void Update()
    {
        if (Character.localCharacter != null) transform.position = Character.localCharacter.Center + Vector3.up * 0.6f;
    }
}

public class MainMenu : MonoBehaviour
{
    public void PlaySoloClicked()
    {
        PhotonNetwork.JoinOfflineRoom("Scout");
        SceneManager.LoadScene("Airport");
    }
}

public class AirportCheckInKiosk : MonoBehaviour
{
    public void StartGame(int ascent) => SceneManager.LoadScene(GameWorld.FirstMap);
}

// Loads the game's font and items at boot, and builds each scene when it loads.
internal static class GameWorld
{
    internal const string FirstMap = "Shore";
    internal static TMP_FontAsset font;

    internal static void Boot()
    {
        font = new TMP_FontAsset { name = "DarumaDropOne-Regular SDF" };
        string[] names = { "Rope", "Compass", "Banana", "Apple", "Bandage", "FirstAidKit", "CureAll", "BookOfBones", "Backpack" };
        for (int i = 0; i < names.Length; i++)
        {
            GameObject go = new GameObject(names[i], typeof(PhotonView), names[i] == "Backpack" ? typeof(Backpack) : typeof(Item));
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            Item item = go.GetComponent<Item>();
            item.itemID = (ushort)(i + 1);
            item.UIData = new ItemUIData { canPocket = names[i] != "Backpack" };
            ItemDatabase.prefabs.Add(item);
            Resources.prefabs["0_Items/" + names[i]] = go;
        }
        SceneManager.sceneLoaded += Build;
    }

    private static void Build(Scene scene, LoadSceneMode mode)
    {
        new GameObject("GUIManager", typeof(RectTransform), typeof(Canvas), typeof(GUIManager));
        new GameObject("PlayerConnectionLog", typeof(PlayerConnectionLog));
        new GameObject("Main Camera", typeof(Camera), typeof(MainCamera));
        new GameObject("ItemDatabase", typeof(ItemDatabase));
        if (scene.name == "Title")
        {
            new GameObject("MainMenu", typeof(MainMenu));
            return;
        }
        Ground(scene.name == "Airport" ? 30f : 100f, scene.name == "Airport" ? "Default" : "Terrain");
        if (scene.name == "Airport") new GameObject("AirportCheckInKiosk", typeof(AirportCheckInKiosk));
        else
        {
            GameObject fire = new GameObject("Campfire", typeof(Campfire));
            fire.transform.position = new Vector3(20f, 0f, 20f);
            fire.GetComponent<Campfire>().Lit = true;
        }
        Vector3 spawn = new GameObject("SpawnPoint").transform.position;
        foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            Character.Spawn(p, spawn + Vector3.right * (2f * (p.ActorNumber - 1)));
    }

    // A finite ground whose top is at y = 0.
    private static void Ground(float size, string layer)
    {
        GameObject ground = new GameObject("Ground");
        ground.layer = LayerMask.NameToLayer(layer);
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.center = Vector3.down * 0.5f;
        box.size = new Vector3(size, 1f, size);
    }
}
