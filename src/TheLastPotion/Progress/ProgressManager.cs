/*
 * Keeps the one live copy of the player's progress and moves it to and from a JSON file under
 * Application.persistentDataPath. That progress covers health, stealth ability, arrows, healing
 * potions, gold, upgrades, story flags and the quest chain. Initialize is reached from Awake or
 * EnsureInstance; it claims the static Instance, keeps the object across scene loads, and either
 * loads the file or builds fresh defaults. Loading runs in a fixed order: parse, fill null parts,
 * migrate by saveVersion, clamp, then age the ability recovery delay by real time. Most reads and
 * writes first repair the record through EnsureDataExists, and changes raise ProgressChanged
 * and/or QuestChanged. Quests move through NotStarted, DeliverPotion, ReturnToAlchemist and
 * Completed, driven by the alchemist conversation plan and by potion delivery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Единственный источник правды для сохранений и сюжетного прогресса.
    /// </summary>
    // DefaultExecutionOrder(-1000) makes this Awake run before scripts with the default order,
    // so Instance is set before they use it.
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    public sealed class ProgressManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize on the first manager that initializes, and cleared in OnDestroy. A
        /// second manager that initializes while another is registered destroys its own GameObject.
        /// </summary>
        public static ProgressManager Instance { get; private set; }

        [Header("Сохранение")]
        [SerializeField] private string saveFileName = "the_last_potion_progress.json";
        /// <summary>
        /// When false, Initialize starts from CreateNewSaveData even if a file exists. LoadGame can
        /// still be called later.
        /// </summary>
        [SerializeField] private bool loadSaveOnAwake = true;
        [Tooltip("Максимум обычных лечебных зелий в инвентаре игрока.")]
        [Range(1, 4)]
        [SerializeField] private int maxHealingPotions = 4;

        [Header("Начальные значения игрока")]
        [SerializeField, Min(1)] private int defaultMaxHealth = 100;
        /// <summary>
        /// Also the fixed ability maximum onto which MigrateLoadedData rescales saves older than
        /// version 2.
        /// </summary>
        [SerializeField, Min(0.01f)] private float defaultMaxAbility = 4f;
        /// <summary>
        /// CreateNewSaveData clamps this to 24, the base ArrowCapacity, so a higher inspector value
        /// still starts the player at 24.
        /// </summary>
        [SerializeField, Min(0)] private int defaultArrows = 24;
        [SerializeField, Min(0)] private int defaultHealingPotions = 0;

        [Header("Порядок сюжетных заданий")]
        [SerializeField] private List<QuestDefinition> questSequence = new List<QuestDefinition>();

        /// <summary>
        /// Public members never read this field directly. The Data property and EnsureDataExists
        /// create it on demand, so it can exist before Initialize runs.
        /// </summary>
        private ProgressSaveData data;
        /// <summary>
        /// Guards Initialize so that Awake and EnsureInstance on the same component do the setup
        /// only once.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Raised after changes to player stats, gold, upgrades or story flags, and also alongside
        /// most quest changes.
        /// </summary>
        public event Action ProgressChanged;
        /// <summary>
        /// Raised when the quest phase or index, the carried potion or the story gates change.
        /// RaiseAllChanged fires it after ProgressChanged.
        /// </summary>
        public event Action QuestChanged;

        /// <summary>
        /// Checks the disk on every read, so it reflects files written or deleted outside this
        /// class.
        /// </summary>
        public bool HasSaveFile => File.Exists(SavePath);
        public int Gold => Data.gold;
        public int CurrentQuestIndex => Data.currentQuestIndex;
        public QuestPhase CurrentQuestPhase => Data.questPhase;
        /// <summary>
        /// A story potion counts as carried only while its id is non-blank. SanitizeLoadedData
        /// clears the id whenever the phase is not DeliverPotion.
        /// </summary>
        public bool HasQuestPotion => !string.IsNullOrWhiteSpace(Data.carriedQuestPotionId);
        public string CarriedQuestPotionId => Data.carriedQuestPotionId;
        public bool AllQuestsCompleted => Data.questPhase == QuestPhase.Completed;
        public string LastSceneName => Data.lastSceneName;
        public string LastSpawnPointId => Data.lastSpawnPointId;

        /// <summary>
        /// Reads the list directly, without EnsureDataExists, so before the defaults are filled in
        /// it can be 0.
        /// </summary>
        public int QuestCount => questSequence?.Count ?? 0;
        /// <summary>
        /// Zero or one, because the save stores only one story potion id.
        /// </summary>
        public int StoryPotionCount => HasQuestPotion ? 1 : 0;
        public int HealingPotions => Data.player.healingPotions;
        /// <summary>
        /// Keeps the inspector value within 1..4: for example, 0 becomes 1 and 6 becomes 4.
        /// </summary>
        public int MaxHealingPotions => Mathf.Clamp(maxHealingPotions, 1, 4);
        public bool IntroCompleted => Data.introCompleted;
        /// <summary>
        /// True if either flag is set, so a record with only hubTutorialCompleted still counts the
        /// opening as done.
        /// </summary>
        public bool TessaOpeningCompleted => Data.tessaOpeningCompleted || Data.hubTutorialCompleted;
        public bool HubTutorialCompleted => Data.hubTutorialCompleted;
        public bool BlacksmithIntroduced => Data.blacksmithIntroduced;
        /// <summary>
        /// Maps any stored level into 0..2, the range StealthDurationSeconds expects.
        /// </summary>
        public int StealthDurationUpgradeLevel => Mathf.Clamp(Data.upgrades.stealthDurationLevel, 0, 2);
        public bool StealthRecoveryUpgraded => Data.upgrades.stealthRecoveryUpgraded;
        public bool CrossbowDamageUpgraded => Data.upgrades.crossbowDamageUpgraded;
        public bool CrossbowReloadUpgraded => Data.upgrades.crossbowReloadUpgraded;
        public int QuiverUpgradeLevel => Mathf.Clamp(Data.upgrades.quiverLevel, 0, 2);
        /// <summary>
        /// Capacity grows by 12 per quiver level: 24, 36 and 48 for levels 0, 1 and 2. SetArrows,
        /// SanitizeLoadedData and the purchase methods all cap arrows at this value.
        /// </summary>
        public int ArrowCapacity => QuiverUpgradeLevel switch
        {
            1 => 36,
            2 => 48,
            _ => 24
        };
        /// <summary>
        /// Stealth lasts 4, 6 or 8 seconds for levels 0, 1 and 2. The level is already clamped, so
        /// the default arm only covers level 0.
        /// </summary>
        public float StealthDurationSeconds => StealthDurationUpgradeLevel switch
        {
            1 => 6f,
            2 => 8f,
            _ => 4f
        };

        /// <summary>
        /// Each read first runs EnsureDataExists, so the expression-bodied getters above never meet
        /// a null record or null sub-objects.
        /// </summary>
        private ProgressSaveData Data
        {
            get
            {
                EnsureDataExists();
                return data;
            }
        }

        private string SavePath => Path.Combine(Application.persistentDataPath, saveFileName);

        /// <summary>
        /// Returns the registered manager, or else finds or builds one. Outside play mode it only
        /// returns the scene object, which may be null, and never initializes it, so editor code
        /// never creates or registers a manager.
        /// </summary>
        public static ProgressManager EnsureInstance()
        {
            if (Instance != null)
            {
                return Instance;
            }

            // Inactive objects are included. Their Awake has not run, so such a manager is not yet
            // Instance, and Initialize is called on it directly below.
            ProgressManager existing = FindFirstObjectByType<ProgressManager>(FindObjectsInactive.Include);

            if (!Application.isPlaying)
            {
                return existing;
            }

            if (existing != null)
            {
                existing.Initialize();
                return existing;
            }

            // When no manager exists anywhere, a new GameObject gets one. On an active object
            // AddComponent runs Awake at once, so the explicit Initialize call returns through the
            // initialized guard.
            GameObject go = new GameObject("[ProgressManager]");
            ProgressManager manager = go.AddComponent<ProgressManager>();
            manager.Initialize();
            return manager;
        }

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Registers this component as Instance and loads or creates the data. It does nothing
        /// outside play mode and on repeat calls.
        /// </summary>
        private void Initialize()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            if (initialized)
            {
                return;
            }

            // A duplicate, such as one placed in a scene loaded after the persistent manager,
            // removes its whole GameObject along with any other components on it.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            initialized = true;

            // DontDestroyOnLoad works only on root objects, so the manager is detached from its
            // parent first.
            if (transform.parent != null)
            {
                transform.SetParent(null);
            }

            DontDestroyOnLoad(gameObject);
            // Runs before loading because SanitizeLoadedData clamps the quest index against
            // QuestCount.
            EnsureDefaultQuestSequence();

            if (loadSaveOnAwake && HasSaveFile)
            {
                LoadGame();
            }
            else
            {
                data = CreateNewSaveData();
            }
        }

        /// <summary>
        /// Frees the static slot only when this component is the registered one, so destroying a
        /// duplicate leaves the live manager in place.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Fills in the default chain only when the list is null or empty; a non-empty inspector
        /// list is kept as it is. EnsureDataExists calls this every time, so after the first fill
        /// it just returns.
        /// </summary>
        private void EnsureDefaultQuestSequence()
        {
            if (questSequence != null && questSequence.Count > 0)
            {
                return;
            }

            // Значения можно заменить в инспекторе без изменения кода.
            questSequence = new List<QuestDefinition>
            {
                new QuestDefinition { id = "deliver_sir_edric", title = "Доставить зелье сэру Эдрику", targetId = "SirEdric", rewardGold = 50 },
                new QuestDefinition { id = "deliver_eliara", title = "Доставить зелье Элиаре", targetId = "Eliara", rewardGold = 50 },
                new QuestDefinition { id = "deliver_rowan", title = "Доставить зелье Роуэну", targetId = "Rowan", rewardGold = 50 },
                new QuestDefinition { id = "deliver_final_potion", title = "Использовать последнее зелье", targetId = "FinalShadow", rewardGold = 50 }
            };
        }

        /// <summary>
        /// Builds the starting record: full health and ability, arrows capped at 24, potions capped
        /// at MaxHealingPotions, no gold, the first quest not started and every story flag false.
        /// The UTC tick is stamped now, so the first ApplyElapsedAbilityDelay measures from
        /// creation.
        /// </summary>
        private ProgressSaveData CreateNewSaveData()
        {
            return new ProgressSaveData
            {
                player = new PlayerProgressData
                {
                    currentHealth = defaultMaxHealth,
                    maxHealth = defaultMaxHealth,
                    currentAbility = defaultMaxAbility,
                    maxAbility = defaultMaxAbility,
                    abilityRecoveryDelayRemaining = 0f,
                    abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks,
                    arrows = Mathf.Clamp(defaultArrows, 0, 24),
                    healingPotions = Mathf.Clamp(defaultHealingPotions, 0, MaxHealingPotions)
                },
                upgrades = new UpgradeProgressData(),
                gold = 0,
                currentQuestIndex = 0,
                questPhase = QuestPhase.NotStarted,
                carriedQuestPotionId = string.Empty,
                completedQuestIds = new List<string>(),
                introCompleted = false,
                tessaOpeningCompleted = false,
                hubTutorialCompleted = false,
                lastSceneName = string.Empty,
                lastSpawnPointId = string.Empty
            };
        }

        public void StartNewGame()
        {
            StartNewGame(string.Empty, string.Empty);
        }

        /// <summary>
        /// Deletes the file before replacing the data, so a later LoadGame cannot bring back the
        /// old run. Nothing is written until SaveGame. Null scene or spawn ids become empty
        /// strings.
        /// </summary>
        public void StartNewGame(string firstSceneName, string firstSpawnPointId = "")
        {
            DeleteSave();
            data = CreateNewSaveData();
            data.lastSceneName = firstSceneName ?? string.Empty;
            data.lastSpawnPointId = firstSpawnPointId ?? string.Empty;
            RaiseAllChanged();
        }

        [ContextMenu("Progress/Удалить сохранение и начать заново")]
        public void DeleteSaveAndResetProgress()
        {
            DeleteSave();
            data = CreateNewSaveData();
            RaiseAllChanged();

            Debug.Log("Прогресс удалён. Следующий разговор с Зельеваром снова выдаст первое задание.", this);
        }

        /// <summary>
        /// Replaces the in-memory record from disk and returns true only on success. A missing
        /// file, or any exception such as a read failure, bad JSON or a null parse result, falls
        /// back to a fresh record. Both events are still raised and false is returned, so callers
        /// always end up with usable data.
        /// </summary>
        public bool LoadGame()
        {
            try
            {
                if (!HasSaveFile)
                {
                    data = CreateNewSaveData();
                    RaiseAllChanged();
                    return false;
                }

                string json = File.ReadAllText(SavePath);
                // Files written before newer fields existed lack them, and the null checks and
                // MigrateLoadedData below fill the gaps.
                ProgressSaveData loaded = JsonUtility.FromJson<ProgressSaveData>(json);

                if (loaded == null)
                {
                    throw new InvalidDataException("Файл сохранения пуст или повреждён.");
                }

                if (loaded.player == null)
                {
                    loaded.player = new PlayerProgressData();
                }

                if (loaded.completedQuestIds == null)
                {
                    loaded.completedQuestIds = new List<string>();
                }

                // Order matters here. Migration must see the raw stored values, because it infers
                // upgrade levels from maxAbility and arrows. SanitizeLoadedData then clamps arrows
                // to the capacity those levels give. The elapsed delay is applied last, to values
                // that are already clamped.
                data = loaded;
                MigrateLoadedData();
                SanitizeLoadedData();
                ApplyElapsedAbilityDelay();
                RaiseAllChanged();
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("Не удалось загрузить прогресс: " + ex.Message, this);
                data = CreateNewSaveData();
                RaiseAllChanged();
                return false;
            }
        }

        /// <summary>
        /// This overload also copies the live player's state into the record before writing.
        /// </summary>
        public bool SaveGame()
        {
            return SaveGame(true);
        }

        /// <summary>
        /// Writes the record as indented JSON. With capturePlayer,
        /// PlayerProgressBridge.CaptureActivePlayerIfPresent runs first. Then the elapsed recovery
        /// delay is folded in and the tick is reset to now, so the next load measures only the time
        /// since this save. No events are raised. On any IO or serialization error it logs and
        /// returns false, and the in-memory data stays as it is.
        /// </summary>
        public bool SaveGame(bool capturePlayer)
        {
            EnsureDataExists();

            if (capturePlayer)
            {
                PlayerProgressBridge.CaptureActivePlayerIfPresent();
            }

            ApplyElapsedAbilityDelay();

            try
            {
                // ApplyElapsedAbilityDelay returns early when no delay is pending and then leaves
                // the tick alone, so the tick is stamped here in every case.
                data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
                string directory = Path.GetDirectoryName(SavePath);

                // Path.GetDirectoryName can return an empty value for a bare file name, and then
                // CreateDirectory is skipped.
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string json = JsonUtility.ToJson(data, true);
                File.WriteAllText(SavePath, json);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("Не удалось сохранить прогресс: " + ex.Message, this);
                return false;
            }
        }

        /// <summary>
        /// Stores the checkpoint scene and spawn id, then saves with player capture. The location
        /// change itself raises no event.
        /// </summary>
        public bool SaveAtPoint(string sceneName, string spawnPointId)
        {
            SetLastScene(sceneName, spawnPointId);
            return SaveGame(true);
        }

        /// <summary>
        /// Removes only the file; the in-memory record is untouched, so a later SaveGame writes it
        /// back. Failures are logged, not thrown.
        /// </summary>
        public void DeleteSave()
        {
            try
            {
                if (HasSaveFile)
                {
                    File.Delete(SavePath);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Не удалось удалить сохранение: " + ex.Message, this);
            }
        }

        /// <summary>
        /// Changes memory only; the next SaveGame persists it. Null arguments become empty strings.
        /// </summary>
        public void SetLastScene(string sceneName, string spawnPointId = "")
        {
            EnsureDataExists();
            data.lastSceneName = sceneName ?? string.Empty;
            data.lastSpawnPointId = spawnPointId ?? string.Empty;
        }


        /// <summary>
        /// Upgrades a loaded record one saveVersion step at a time. Each block raises the version,
        /// so a version 1 file runs every step in order and a version 6 file runs none.
        /// </summary>
        private void MigrateLoadedData()
        {
            if (data == null)
            {
                return;
            }

            // С версии 2 базовый максимум способности фиксирован;
            // доля заполнения из старого сохранения переносится на него.
            if (data.saveVersion < 2)
            {
                // Example: an old maximum of 10 with current 5 gives a fill of 0.5, so with the
                // default maximum of 4 the player resumes at 2. The 0.01 floor keeps the division
                // away from zero.
                float oldMax = Mathf.Max(0.01f, data.player.maxAbility);
                float fillRatio = Mathf.Clamp01(data.player.currentAbility / oldMax);
                data.player.maxAbility = defaultMaxAbility;
                data.player.currentAbility = defaultMaxAbility * fillRatio;
                // Restarts the elapsed-time reference from the moment of loading.
                data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
                data.saveVersion = 2;
            }

            // Сохранения до версии 3 не содержали отдельного флага вступления.
            // Для таких сохранений обучение считается пройденным.
            if (data.saveVersion < 3)
            {
                data.introCompleted = true;
                data.hubTutorialCompleted = true;
                data.saveVersion = 3;
            }

            if (data.saveVersion < 4)
            {
                // The opening counts as seen if either older flag is set. After the step above,
                // that is always the case for saves that started below version 3.
                data.tessaOpeningCompleted = data.introCompleted || data.hubTutorialCompleted;
                data.saveVersion = 4;
            }

            // Сохранения до версии 5 не содержали отдельного дерева улучшений.
            // Уровни улучшений восстанавливаются по старым значениям игрока.
            if (data.saveVersion < 5)
            {
                // Infers upgrade levels from values stored before the upgrade tree existed. A
                // maximum ability of 7 or more gives stealth level 2, and 5 or more gives level 1.
                // More than 36 arrows gives quiver level 2, and more than 24 gives level 1,
                // matching ArrowCapacity so that those arrows survive the clamp in
                // SanitizeLoadedData.
                data.upgrades ??= new UpgradeProgressData();

                if (data.player.maxAbility >= 7f)
                {
                    data.upgrades.stealthDurationLevel = 2;
                }
                else if (data.player.maxAbility >= 5f)
                {
                    data.upgrades.stealthDurationLevel = 1;
                }

                if (data.player.arrows > 36)
                {
                    data.upgrades.quiverLevel = 2;
                }
                else if (data.player.arrows > 24)
                {
                    data.upgrades.quiverLevel = 1;
                }

                data.saveVersion = 5;
            }

            // Сохранения до версии 6 не содержали флага знакомства с кузнецом.
            if (data.saveVersion < 6)
            {
                // Every save migrated from below version 6 starts with the blacksmith introduction
                // unseen.
                data.blacksmithIntroduced = false;
                data.saveVersion = 6;
            }
        }

        /// <summary>
        /// Clamps every loaded number into the ranges the setters keep. Health and ability go into
        /// 0..max with positive maxima, upgrade levels into 0..2, arrows into the capacity those
        /// levels give, potions into 0..MaxHealingPotions, and gold to zero or more. Story flags
        /// and quest state are repaired afterwards.
        /// </summary>
        private void SanitizeLoadedData()
        {
            data.player.maxHealth = Mathf.Max(1, data.player.maxHealth);
            data.player.currentHealth = Mathf.Clamp(data.player.currentHealth, 0, data.player.maxHealth);
            data.player.maxAbility = Mathf.Max(0.01f, data.player.maxAbility);
            data.player.currentAbility = Mathf.Clamp(data.player.currentAbility, 0f, data.player.maxAbility);
            data.player.abilityRecoveryDelayRemaining = Mathf.Max(0f, data.player.abilityRecoveryDelayRemaining);
            data.upgrades ??= new UpgradeProgressData();
            // Levels are clamped before arrows because ArrowCapacity reads quiverLevel. For
            // example, quiver level 1 with 40 stored arrows keeps 36.
            data.upgrades.stealthDurationLevel = Mathf.Clamp(data.upgrades.stealthDurationLevel, 0, 2);
            data.upgrades.quiverLevel = Mathf.Clamp(data.upgrades.quiverLevel, 0, 2);
            data.player.arrows = Mathf.Clamp(data.player.arrows, 0, ArrowCapacity);
            data.player.healingPotions = Mathf.Clamp(data.player.healingPotions, 0, MaxHealingPotions);
            data.gold = Mathf.Max(0, data.gold);

            // A finished hub tutorial implies the two earlier steps, so both flags are forced on.
            if (data.hubTutorialCompleted)
            {
                data.introCompleted = true;
                data.tessaOpeningCompleted = true;
            }

            int count = QuestCount;

            // A completed chain parks the index at QuestCount, one past the last quest, so
            // GetCurrentQuest returns null.
            if (data.questPhase == QuestPhase.Completed)
            {
                data.currentQuestIndex = count;
                data.carriedQuestPotionId = string.Empty;
            }
            else
            {
                // Otherwise the index must name a real quest: with four quests, an index of 9
                // becomes 3. Only the DeliverPotion phase may carry the story potion.
                data.currentQuestIndex = Mathf.Clamp(data.currentQuestIndex, 0, Mathf.Max(0, count - 1));

                if (data.questPhase != QuestPhase.DeliverPotion)
                {
                    data.carriedQuestPotionId = string.Empty;
                }
            }
        }

        /// <summary>
        /// Counts the recovery delay down by the real time since the recorded tick, then restamps
        /// the tick to now so the same interval is not subtracted twice. Example: a 10-second delay
        /// stamped 4 seconds ago drops to 6, and one stamped a minute ago drops to 0. With no
        /// pending delay it does nothing, not even restamp.
        /// </summary>
        private void ApplyElapsedAbilityDelay()
        {
            if (data?.player == null || data.player.abilityRecoveryDelayRemaining <= 0f)
            {
                return;
            }

            long saved = data.player.abilityDelayRecordedUtcTicks;

            // A missing or non-positive stamp gives nothing to measure from, so it only starts the
            // clock.
            if (saved <= 0)
            {
                data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
                return;
            }

            try
            {
                // The DateTime constructor throws ArgumentOutOfRangeException for ticks past
                // DateTime.MaxValue. In that case the delay is kept, floored at zero.
                DateTime savedTime = new DateTime(saved, DateTimeKind.Utc);
                double elapsed = (DateTime.UtcNow - savedTime).TotalSeconds;

                // A clock set backwards gives a negative interval, which is ignored rather than
                // added to the delay.
                if (elapsed > 0.0)
                {
                    data.player.abilityRecoveryDelayRemaining = Mathf.Max(0f, data.player.abilityRecoveryDelayRemaining - (float)elapsed);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                data.player.abilityRecoveryDelayRemaining = Mathf.Max(0f, data.player.abilityRecoveryDelayRemaining);
            }

            data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Sets the flag and notifies once; repeat calls raise no event.
        /// </summary>
        public void MarkIntroCompleted()
        {
            EnsureDataExists();

            if (data.introCompleted)
            {
                return;
            }

            data.introCompleted = true;
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Also marks the intro done. Unlike the other single-flag markers, it raises QuestChanged
        /// as well.
        /// </summary>
        public void MarkTessaOpeningCompleted()
        {
            EnsureDataExists();

            if (data.tessaOpeningCompleted)
            {
                return;
            }

            data.introCompleted = true;
            data.tessaOpeningCompleted = true;
            ProgressChanged?.Invoke();
            QuestChanged?.Invoke();
        }

        /// <summary>
        /// Notifies only on the first call.
        /// </summary>
        public void MarkBlacksmithIntroduced()
        {
            EnsureDataExists();

            if (data.blacksmithIntroduced)
            {
                return;
            }

            data.blacksmithIntroduced = true;
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Sets all three story flags at once. Events fire only if at least one of them was still
        /// false.
        /// </summary>
        public void MarkHubTutorialCompleted()
        {
            EnsureDataExists();

            bool changed = !data.hubTutorialCompleted || !data.tessaOpeningCompleted || !data.introCompleted;
            data.introCompleted = true;
            data.tessaOpeningCompleted = true;
            data.hubTutorialCompleted = true;

            if (changed)
            {
                ProgressChanged?.Invoke();
                QuestChanged?.Invoke();
            }
        }

        /// <summary>
        /// Brings the recovery delay up to date before copying, so the snapshot's delay reflects
        /// the time passed since the last stamp. The snapshot also carries gold.
        /// </summary>
        public PlayerProgressSnapshot GetPlayerSnapshot()
        {
            EnsureDataExists();
            ApplyElapsedAbilityDelay();
            PlayerProgressData p = data.player;
            return new PlayerProgressSnapshot(p.currentHealth, p.maxHealth, p.currentAbility, p.maxAbility, p.abilityRecoveryDelayRemaining, p.arrows, p.healingPotions, data.gold);
        }

        /// <summary>
        /// The maximum is floored at 1 before the current value is clamped to it. For example,
        /// (150, 100) stores 100 of 100, and (5, 0) stores 1 of 1.
        /// </summary>
        public void SetHealth(int currentHealth, int maxHealth)
        {
            EnsureDataExists();
            data.player.maxHealth = Mathf.Max(1, maxHealth);
            data.player.currentHealth = Mathf.Clamp(currentHealth, 0, data.player.maxHealth);
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Stamps the current time as the reference, so a later ApplyElapsedAbilityDelay counts
        /// down from this call.
        /// </summary>
        public void SetAbilityState(float currentAbility, float maxAbility, float recoveryDelayRemaining)
        {
            EnsureDataExists();
            data.player.maxAbility = Mathf.Max(0.01f, maxAbility);
            data.player.currentAbility = Mathf.Clamp(currentAbility, 0f, data.player.maxAbility);
            data.player.abilityRecoveryDelayRemaining = Mathf.Max(0f, recoveryDelayRemaining);
            data.player.abilityDelayRecordedUtcTicks = DateTime.UtcNow.Ticks;
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Arrow changes through the public methods pass here, so the capacity cap and the event
        /// apply the same way each time. At capacity 24, setting 30 stores 24.
        /// </summary>
        public void SetArrows(int arrows)
        {
            EnsureDataExists();
            data.player.arrows = Mathf.Clamp(arrows, 0, ArrowCapacity);
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Zero and negative amounts are ignored. Arrows beyond capacity are dropped by the clamp
        /// in SetArrows.
        /// </summary>
        public void AddArrows(int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            SetArrows(Data.player.arrows + amount);
        }

        /// <summary>
        /// Returns false with no event when the quiver is empty; otherwise it removes one arrow
        /// through SetArrows.
        /// </summary>
        public bool TrySpendArrow()
        {
            EnsureDataExists();

            if (data.player.arrows <= 0)
            {
                return false;
            }

            SetArrows(data.player.arrows - 1);
            return true;
        }

        /// <summary>
        /// Clamps to 0..MaxHealingPotions and always raises ProgressChanged.
        /// </summary>
        public void SetHealingPotions(int amount)
        {
            EnsureDataExists();
            data.player.healingPotions = Mathf.Clamp(amount, 0, MaxHealingPotions);
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Only positive amounts are added; the surplus above the cap is dropped.
        /// </summary>
        public void AddHealingPotions(int amount)
        {
            if (amount > 0)
                SetHealingPotions(Data.player.healingPotions + amount);
        }

        /// <summary>
        /// Returns false with no event when no potion is left.
        /// </summary>
        public bool TryUseHealingPotion()
        {
            EnsureDataExists();
            if (data.player.healingPotions <= 0)
                return false;

            SetHealingPotions(data.player.healingPotions - 1);
            return true;
        }

        /// <summary>
        /// Zero and negative amounts are ignored, and gold has no upper cap.
        /// </summary>
        public void AddGold(int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            EnsureDataExists();
            data.gold += amount;
            ProgressChanged?.Invoke();
        }

        /// <summary>
        /// Rejects negative amounts, which would otherwise add gold. An amount of zero succeeds and
        /// still raises ProgressChanged.
        /// </summary>
        public bool TrySpendGold(int amount)
        {
            EnsureDataExists();

            if (amount < 0 || data.gold < amount)
            {
                return false;
            }

            data.gold -= amount;
            ProgressChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Each upgrade purchase checks the maximum before touching gold, so a maxed upgrade never
        /// charges. The gold is taken without an event, and one ProgressChanged then covers both
        /// the payment and the new level.
        /// </summary>
        public UpgradePurchaseResult TryUpgradeStealthDuration(int price)
        {
            EnsureDataExists();
            if (data.upgrades.stealthDurationLevel >= 2)
                return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price))
                return UpgradePurchaseResult.NotEnoughGold;

            data.upgrades.stealthDurationLevel++;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        public UpgradePurchaseResult TryUpgradeStealthRecovery(int price)
        {
            EnsureDataExists();
            if (data.upgrades.stealthRecoveryUpgraded)
                return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price))
                return UpgradePurchaseResult.NotEnoughGold;

            data.upgrades.stealthRecoveryUpgraded = true;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        public UpgradePurchaseResult TryUpgradeCrossbowDamage(int price)
        {
            EnsureDataExists();
            if (data.upgrades.crossbowDamageUpgraded)
                return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price))
                return UpgradePurchaseResult.NotEnoughGold;

            data.upgrades.crossbowDamageUpgraded = true;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        public UpgradePurchaseResult TryUpgradeCrossbowReload(int price)
        {
            EnsureDataExists();
            if (data.upgrades.crossbowReloadUpgraded)
                return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price))
                return UpgradePurchaseResult.NotEnoughGold;

            data.upgrades.crossbowReloadUpgraded = true;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        /// <summary>
        /// Capacity rises with the level, for example from 24 to 36, and arrows are clamped to the
        /// new value.
        /// </summary>
        public UpgradePurchaseResult TryUpgradeQuiver(int price)
        {
            EnsureDataExists();
            if (data.upgrades.quiverLevel >= 2)
                return UpgradePurchaseResult.AlreadyMaxed;
            if (!TrySpendGoldWithoutEvent(price))
                return UpgradePurchaseResult.NotEnoughGold;

            data.upgrades.quiverLevel++;
            data.player.arrows = Mathf.Clamp(data.player.arrows, 0, ArrowCapacity);
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        /// <summary>
        /// Buys 1 to 10 arrows, limited by free quiver space and by how many the gold covers.
        /// Example: with 20 of 24 arrows, 7 gold, a price of 2 and a request for 10, free space is
        /// 4 and 3 are affordable, so 3 arrows cost 6 gold. The out values stay zero on every
        /// non-success result.
        /// </summary>
        public UpgradePurchaseResult TryBuyArrows(
            int requestedAmount,
            int unitPrice,
            out int purchasedAmount,
            out int spentGold)
        {
            EnsureDataExists();
            purchasedAmount = 0;
            spentGold = 0;
            // Requests outside 1..10 are clamped rather than rejected. A price below 1 becomes 1,
            // so the division below is never by zero.
            requestedAmount = Mathf.Clamp(requestedAmount, 1, 10);
            unitPrice = Mathf.Max(1, unitPrice);

            int freeSpace = Mathf.Max(0, ArrowCapacity - data.player.arrows);
            if (freeSpace <= 0)
                return UpgradePurchaseResult.InventoryFull;

            int affordable = data.gold / unitPrice;
            if (affordable <= 0)
                return UpgradePurchaseResult.NotEnoughGold;

            purchasedAmount = Mathf.Min(requestedAmount, freeSpace, affordable);
            if (purchasedAmount <= 0)
                return UpgradePurchaseResult.InvalidAmount;

            spentGold = purchasedAmount * unitPrice;
            data.gold -= spentGold;
            data.player.arrows += purchasedAmount;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        /// <summary>
        /// Checks the potion cap before charging, so a full inventory never costs gold.
        /// </summary>
        public UpgradePurchaseResult TryBuyHealingPotion(int price)
        {
            EnsureDataExists();
            if (data.player.healingPotions >= MaxHealingPotions)
                return UpgradePurchaseResult.InventoryFull;
            if (!TrySpendGoldWithoutEvent(price))
                return UpgradePurchaseResult.NotEnoughGold;

            data.player.healingPotions++;
            ProgressChanged?.Invoke();
            return UpgradePurchaseResult.Success;
        }

        /// <summary>
        /// Shared by the purchases that raise their own single event afterwards. A negative price
        /// counts as free, so it cannot add gold. It reads data directly, so callers run
        /// EnsureDataExists first.
        /// </summary>
        private bool TrySpendGoldWithoutEvent(int amount)
        {
            amount = Mathf.Max(0, amount);
            if (data.gold < amount)
                return false;
            data.gold -= amount;
            return true;
        }

        /// <summary>
        /// Null once the chain is completed, because the index then equals QuestCount.
        /// </summary>
        public QuestDefinition GetCurrentQuest()
        {
            return GetQuest(Data.currentQuestIndex);
        }

        /// <summary>
        /// Returns null instead of throwing when the list is missing or the index is out of range.
        /// </summary>
        public QuestDefinition GetQuest(int index)
        {
            if (questSequence == null || index < 0 || index >= questSequence.Count)
            {
                return null;
            }

            return questSequence[index];
        }

        /// <summary>
        /// Decides what talking to the alchemist should do, without changing any state. The checks
        /// run in order: hub tutorial unfinished, chain complete, quest not started, potion still
        /// being delivered. Only the ReturnToAlchemist phase reaches the turn-in branches. With
        /// four quests, turning in index 2 gives TurnInAndIssueNext with next index 3, and turning
        /// in index 3 gives TurnInFinalQuest. Unused indices are -1.
        /// </summary>
        public AlchemistConversationPlan GetAlchemistConversationPlan()
        {
            EnsureDataExists();

            if (!data.hubTutorialCompleted)
            {
                return new AlchemistConversationPlan(
                    AlchemistConversationType.TutorialNotCompleted,
                    data.currentQuestIndex,
                    -1,
                    0);
            }

            if (data.questPhase == QuestPhase.Completed)
            {
                return new AlchemistConversationPlan(
                    AlchemistConversationType.AllQuestsCompleted,
                    data.currentQuestIndex,
                    -1,
                    0);
            }

            if (data.questPhase == QuestPhase.NotStarted)
            {
                return new AlchemistConversationPlan(
                    AlchemistConversationType.IssueCurrentQuest,
                    data.currentQuestIndex,
                    -1,
                    0);
            }

            if (data.questPhase == QuestPhase.DeliverPotion)
            {
                return new AlchemistConversationPlan(
                    AlchemistConversationType.WaitingForDelivery,
                    data.currentQuestIndex,
                    -1,
                    0);
            }

            QuestDefinition currentQuest = GetCurrentQuest();
            // A negative configured reward is reported as 0, which is also what
            // CompleteCurrentQuestAndReward pays.
            int reward = currentQuest != null ? Mathf.Max(0, currentQuest.rewardGold) : 0;
            int nextIndex = data.currentQuestIndex + 1;

            if (nextIndex < QuestCount)
            {
                return new AlchemistConversationPlan(
                    AlchemistConversationType.TurnInAndIssueNext,
                    data.currentQuestIndex,
                    nextIndex,
                    reward);
            }

            return new AlchemistConversationPlan(
                AlchemistConversationType.TurnInFinalQuest,
                data.currentQuestIndex,
                -1,
                reward);
        }

        /// <summary>
        /// Applies a plan from GetAlchemistConversationPlan. Plans that change state are checked
        /// again against the current phase and index, and return false if the state has moved since
        /// the plan was made. A stale turn-in plan therefore cannot pay twice. Informational plans
        /// return true without raising events.
        /// </summary>
        public bool CompleteAlchemistConversation(AlchemistConversationPlan plan)
        {
            EnsureDataExists();

            switch (plan.Type)
            {
                case AlchemistConversationType.IssueCurrentQuest:
                    if (data.questPhase != QuestPhase.NotStarted || data.currentQuestIndex != plan.CurrentQuestIndex)
                    {
                        return false;
                    }

                    StartCurrentQuest();
                    break;

                case AlchemistConversationType.WaitingForDelivery:
                case AlchemistConversationType.AllQuestsCompleted:
                case AlchemistConversationType.TutorialNotCompleted:
                    return true;

                case AlchemistConversationType.TurnInAndIssueNext:
                    if (data.questPhase != QuestPhase.ReturnToAlchemist || data.currentQuestIndex != plan.CurrentQuestIndex)
                    {
                        return false;
                    }

                    // The reward is recorded under the old index, so the index advances only
                    // afterwards. StartCurrentQuest then hands out the next potion.
                    CompleteCurrentQuestAndReward();
                    data.currentQuestIndex = plan.NextQuestIndex;
                    StartCurrentQuest();
                    break;

                case AlchemistConversationType.TurnInFinalQuest:
                    if (data.questPhase != QuestPhase.ReturnToAlchemist || data.currentQuestIndex != plan.CurrentQuestIndex)
                    {
                        return false;
                    }

                    CompleteCurrentQuestAndReward();
                    // Completion parks the index one past the last quest, the same state
                    // SanitizeLoadedData keeps for Completed.
                    data.currentQuestIndex = QuestCount;
                    data.questPhase = QuestPhase.Completed;
                    data.carriedQuestPotionId = string.Empty;
                    break;

                default:
                    return false;
            }

            ProgressChanged?.Invoke();
            QuestChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Plans and applies a conversation in one call, then turns the plan into a result for the
        /// caller; the result is built from the plan alone. TutorialNotCompleted is reported as
        /// WaitingForDelivery, and AllQuestsCompleted falls to the default,
        /// AllQuestsAlreadyCompleted.
        /// </summary>
        public AlchemistInteractionResult ProcessAlchemistInteraction()
        {
            AlchemistConversationPlan plan = GetAlchemistConversationPlan();
            CompleteAlchemistConversation(plan);

            switch (plan.Type)
            {
                case AlchemistConversationType.IssueCurrentQuest:
                    return new AlchemistInteractionResult(
                        AlchemistInteractionType.QuestIssued,
                        plan.CurrentQuestIndex,
                        -1,
                        0);

                case AlchemistConversationType.WaitingForDelivery:
                case AlchemistConversationType.TutorialNotCompleted:
                    return new AlchemistInteractionResult(
                        AlchemistInteractionType.WaitingForDelivery,
                        plan.CurrentQuestIndex,
                        -1,
                        0);

                // For turn-ins, the first index is the newly issued quest and the second is the
                // one turned in. The final turn-in issues no quest, so its first index is -1.
                case AlchemistConversationType.TurnInAndIssueNext:
                    return new AlchemistInteractionResult(
                        AlchemistInteractionType.QuestTurnedInAndNextIssued,
                        plan.NextQuestIndex,
                        plan.CurrentQuestIndex,
                        plan.RewardGold);

                case AlchemistConversationType.TurnInFinalQuest:
                    return new AlchemistInteractionResult(
                        AlchemistInteractionType.FinalQuestTurnedIn,
                        -1,
                        plan.CurrentQuestIndex,
                        plan.RewardGold);

                default:
                    return new AlchemistInteractionResult(
                        AlchemistInteractionType.AllQuestsAlreadyCompleted,
                        -1,
                        -1,
                        0);
            }
        }

        /// <summary>
        /// An encounter is open only after the hub tutorial, while the given quest is current, in
        /// its delivery phase, with its potion carried.
        /// </summary>
        public bool CanStartQuestEncounter(int questIndex)
        {
            EnsureDataExists();

            return data.hubTutorialCompleted
                && data.questPhase == QuestPhase.DeliverPotion
                && data.currentQuestIndex == questIndex
                && HasQuestPotion;
        }

        public bool CanDeliverQuestPotion(int questIndex)
        {
            return CanStartQuestEncounter(questIndex);
        }

        /// <summary>
        /// The checks run in order, so a completed chain reports QuestAlreadyCompleted even for a
        /// wrong index, and an inactive delivery is reported before a wrong target. Success moves
        /// to ReturnToAlchemist and drops the story potion; the reward is paid later at the
        /// alchemist. Unlike CanStartQuestEncounter, this does not check the hub tutorial flag.
        /// </summary>
        public QuestDeliveryResult TryDeliverQuestPotion(int questIndex)
        {
            EnsureDataExists();

            if (data.questPhase == QuestPhase.Completed)
            {
                return QuestDeliveryResult.QuestAlreadyCompleted;
            }

            if (data.questPhase != QuestPhase.DeliverPotion || !HasQuestPotion)
            {
                return QuestDeliveryResult.NoActiveDelivery;
            }

            if (questIndex != data.currentQuestIndex)
            {
                return QuestDeliveryResult.WrongQuestTarget;
            }

            // После доставки зелье больше не является сюжетным предметом.
            data.questPhase = QuestPhase.ReturnToAlchemist;
            data.carriedQuestPotionId = string.Empty;
            QuestChanged?.Invoke();
            ProgressChanged?.Invoke();
            return QuestDeliveryResult.Success;
        }

        /// <summary>
        /// Matches the ids recorded at turn-in; a blank id is never reported as completed.
        /// </summary>
        public bool IsQuestCompleted(string questId)
        {
            EnsureDataExists();
            return !string.IsNullOrWhiteSpace(questId) && data.completedQuestIds.Contains(questId);
        }

        /// <summary>
        /// True once the potion for that quest has been handed over: while waiting to return to the
        /// alchemist, after the chain has moved past the quest, or after the chain is done. Indices
        /// outside the quest list give false.
        /// </summary>
        public bool IsQuestDeliveryFinished(int questIndex)
        {
            EnsureDataExists();

            if (questIndex < 0 || questIndex >= QuestCount)
            {
                return false;
            }

            if (data.questPhase == QuestPhase.Completed)
            {
                return true;
            }

            // Зелье уже передано, но NPC пока ждёт возврата к Зельевару или уже перешёл к следующему квесту.
            if (data.currentQuestIndex > questIndex)
            {
                return true;
            }

            return data.currentQuestIndex == questIndex && data.questPhase == QuestPhase.ReturnToAlchemist;
        }

        /// <summary>
        /// Counts a quest as finished only once the index has moved past it or the chain is done,
        /// so a quest waiting in ReturnToAlchemist is not finished here. There is no range check,
        /// so a negative index gives true.
        /// </summary>
        public bool IsQuestIndexFinished(int questIndex)
        {
            EnsureDataExists();
            return data.questPhase == QuestPhase.Completed || data.currentQuestIndex > questIndex;
        }

        /// <summary>
        /// Records the quest id only once and adds its reward, floored at zero. With no current
        /// quest nothing is paid. Callers set the next phase themselves.
        /// </summary>
        private void CompleteCurrentQuestAndReward()
        {
            QuestDefinition quest = GetCurrentQuest();

            if (quest == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(quest.id) && !data.completedQuestIds.Contains(quest.id))
            {
                data.completedQuestIds.Add(quest.id);
            }

            data.gold += Mathf.Max(0, quest.rewardGold);
            data.carriedQuestPotionId = string.Empty;
        }

        /// <summary>
        /// Issues the current quest's potion, using the quest id as the carried potion id. If the
        /// index names no quest, the chain is closed instead, leaving the same state as a final
        /// turn-in.
        /// </summary>
        private void StartCurrentQuest()
        {
            QuestDefinition quest = GetCurrentQuest();

            if (quest == null)
            {
                data.questPhase = QuestPhase.Completed;
                data.currentQuestIndex = QuestCount;
                data.carriedQuestPotionId = string.Empty;
                return;
            }

            data.questPhase = QuestPhase.DeliverPotion;
            data.carriedQuestPotionId = quest.id;
        }

        /// <summary>
        /// Repairs a missing record or missing sub-objects one at a time, so a partly filled record
        /// keeps its other values. It also fills in the default quest list if needed.
        /// </summary>
        private void EnsureDataExists()
        {
            if (data == null)
            {
                data = CreateNewSaveData();
            }

            if (data.player == null)
            {
                data.player = new PlayerProgressData();
            }

            if (data.upgrades == null)
            {
                data.upgrades = new UpgradeProgressData();
            }

            if (data.completedQuestIds == null)
            {
                data.completedQuestIds = new List<string>();
            }

            EnsureDefaultQuestSequence();
        }

        /// <summary>
        /// Used after the whole record is replaced, when anything may have changed. ProgressChanged
        /// fires before QuestChanged.
        /// </summary>
        private void RaiseAllChanged()
        {
            ProgressChanged?.Invoke();
            QuestChanged?.Invoke();
        }
    }
}
