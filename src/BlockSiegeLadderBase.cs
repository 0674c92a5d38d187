/*
 * Base class of the siege ladder block; it adds nothing to Block.
 */
using Vintagestory.API.Common;

namespace BraveRia
{
    public class BlockSiegeLadderBase : Block
    {
    }
}
