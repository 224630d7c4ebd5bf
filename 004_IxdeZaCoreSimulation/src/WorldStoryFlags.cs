/*
 * Builds the story flag keys a progression snapshot has earned. These are the outcome of each
 * completed quest, then every title and knowledge entry, each mapped through the content registry
 * to its content key.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public static class WorldStoryFlags
{
    public static WorldStoryFlagSet FromProgression(ProgressionSnapshot snapshot,
        FrozenContentRegistry content)
    {
        if (content == null) { throw new ArgumentNullException(nameof(content)); }
        // A null snapshot yields the shared empty set, while a null registry throws first.
        if (snapshot == null) { return WorldStoryFlagSet.Empty; }
        List<ContentKey> keys = new List<ContentKey>();
        IReadOnlyList<QuestProgressEntry> quests = snapshot.Quests;
        for (int i = 0; i < quests.Count; i++)
        {
            if (quests[i].Status == QuestProgressStatus.Completed)
            {
                keys.Add(content.GetDeclaration(quests[i].Outcome).Key);
            }
        }
        IReadOnlyList<ContentHandle> titles = snapshot.Titles;
        for (int i = 0; i < titles.Count; i++)
        {
            keys.Add(content.GetDeclaration(titles[i]).Key);
        }
        IReadOnlyList<ContentHandle> knowledge = snapshot.Knowledge;
        for (int i = 0; i < knowledge.Count; i++)
        {
            keys.Add(content.GetDeclaration(knowledge[i]).Key);
        }
        // Keys are not deduplicated here, and an empty list returns WorldStoryFlagSet.Empty
        // instead of a new set.
        return keys.Count == 0 ? WorldStoryFlagSet.Empty : new WorldStoryFlagSet(keys);
    }
}
