// The wrappers import Belnonia.Agent.FastMember; the accessors are the FastMember package's own.
global using FastMember;

namespace Belnonia.Agent.FastMember
{
}
