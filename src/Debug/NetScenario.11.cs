using Godot;
namespace Zalteno.Core.Debug
{
	public sealed partial class NetScenario : Node
	{
		enum DriveStep
		{
			Board,
			Crank,
			Accelerate,
		}

		enum JumpStep
		{
			Press,
			Air,
			Cooldown,
		}

		/// <summary>
		/// Declaration order sets the values: Sprint is 0, Drive is 3.
		/// </summary>
		enum SkillPhase
		{
			Sprint,
			Jump,
			Crouch,
			Drive,
		}
	}
}
