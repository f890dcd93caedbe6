/*
 * Repeats each TSBStorageAccessType member as a constant with the same value. Code can then write
 * __Global.atLocalMachine and the like without naming the enum each time.
 */
namespace SBWinCertStorage
{
	public class __Global
	{
		public const TSBStorageAccessType atCurrentService = TSBStorageAccessType.atCurrentService;
		public const TSBStorageAccessType atCurrentUser = TSBStorageAccessType.atCurrentUser;
		public const TSBStorageAccessType atCurrentUserGroupPolicy = TSBStorageAccessType.atCurrentUserGroupPolicy;
		public const TSBStorageAccessType atLocalMachine = TSBStorageAccessType.atLocalMachine;
		public const TSBStorageAccessType atLocalMachineEnterprise = TSBStorageAccessType.atLocalMachineEnterprise;
		public const TSBStorageAccessType atLocalMachineGroupPolicy = TSBStorageAccessType.atLocalMachineGroupPolicy;
		public const TSBStorageAccessType atServices = TSBStorageAccessType.atServices;
		public const TSBStorageAccessType atUsers = TSBStorageAccessType.atUsers;
	}
}
