/*
 * Byte categories 1 to 7 for formula pieces. Each later name aliases one of them; for example,
 * Source and Target both equal Selector.
 */
namespace IxdeZa.Core.Content;

public enum FormulaPieceCategory : byte
{
    Selector = 1,
    Constant = 2,
    Operator = 3,
    Condition = 4,
    Connector = 5,
    Action = 6,
    Effect = 7,
    Source = Selector,
    Target = Selector,
    Literal = Constant,
    Math = Operator,
    Test = Condition,
    Conversion = Connector,
    Origin = Action,
    Reference = Effect,
}
