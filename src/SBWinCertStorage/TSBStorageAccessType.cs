/*
 * Certificate store location choices, numbered 0 to 7 in declaration order.
 */
namespace SBWinCertStorage
{
	public enum TSBStorageAccessType
	{
		atCurrentService,
		atCurrentUser,
		atCurrentUserGroupPolicy,
		atLocalMachine,
		atLocalMachineEnterprise,
		atLocalMachineGroupPolicy,
		atServices,
		atUsers
	}
}
