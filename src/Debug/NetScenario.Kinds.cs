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
		/// Declaration order sets the values: Run is 0, Drive is 3.
		/// </summary>
		enum SkillPhase
		{
			Run,
			Jump,
			Crouch,
			Drive,
		}
	}
}
