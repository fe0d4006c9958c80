/*
 * Root record of a save: gold, the current quest index and phase, story flags, nested player and
 * upgrade data, the carried story potion's ID, completed quest IDs, and the last scene with its
 * spawn point ID for Continue.
 */
using System;
using System.Collections.Generic;

namespace TheLastPotion.Progress
{
    [Serializable]
    public sealed class ProgressSaveData
    {
        public int gold;
        public int currentQuestIndex;
        public QuestPhase questPhase;
        public bool introCompleted;
        public bool tessaOpeningCompleted;
        public bool hubTutorialCompleted;
        public bool blacksmithIntroduced;
        public int saveVersion = 6;
        public PlayerProgressData player = new PlayerProgressData();
        public UpgradeProgressData upgrades = new UpgradeProgressData();
        public string carriedQuestPotionId = string.Empty;
        public List<string> completedQuestIds = new List<string>();
        public string lastSceneName = string.Empty;
        public string lastSpawnPointId = string.Empty;
    }
}
