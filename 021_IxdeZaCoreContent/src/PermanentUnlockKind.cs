/*
 * Byte unlock kinds, Knowledge 1 and Title 2. KnowledgeFlag aliases Knowledge.
 */
namespace IxdeZa.Core.Content;

public enum PermanentUnlockKind : byte
{
    Knowledge = 1,
    Title = 2,
    KnowledgeFlag = Knowledge,
}
