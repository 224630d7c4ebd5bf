/*
 * Task codes 0 to 7 for world figures. Each later name, such as Lunch or Closed, aliases one of
 * those eight values.
 */
namespace IxdeZa.Core.Content;

public enum WorldFigureTask
{
    Stand = 0,
    Stroll = 1,
    Work = 2,
    Tend = 3,
    Sit = 4,
    Indoors = 5,
    Sleep = 6,
    Leave = 7,
    Serve = Stand,
    Idle = Stroll,
    PatrolRestricted = Stroll,
    Field = Work,
    Harvest = Work,
    Rest = Sit,
    Lunch = Sit,
    Home = Indoors,
    Closed = Indoors,
    Sleeping = Sleep,
}
