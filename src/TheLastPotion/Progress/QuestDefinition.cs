/*
 * Serializable description of one quest: a stable ID that saves refer to, a UI title, the ID of
 * its delivery target and its gold reward. The reward defaults to 50 and is kept at 0 or above
 * only by the Inspector's Min.
 */
using System;
using UnityEngine;

namespace TheLastPotion.Progress
{
    /// <summary>
    /// Описание задания.
    /// </summary>
    [Serializable]
    public sealed class QuestDefinition
    {
        [Tooltip("Постоянный ID задания. Не меняйте его после создания сохранений.")]
        public string id;

        [Tooltip("Название задания для UI.")]
        public string title;

        [Tooltip("ID героя или точки, которой предназначено зелье.")]
        public string targetId;

        [Min(0), Tooltip("Награда при возвращении к Зельевару.")]
        public int rewardGold = 50;
    }
}
