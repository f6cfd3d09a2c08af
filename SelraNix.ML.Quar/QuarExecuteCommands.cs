/*
 * Names the command strings as constants.
 */
namespace SelraNix.ML.Quar
{
    public class QuarExecuteCommands
    {
        /// <summary>
        /// These are const, so their values are copied into calling assemblies at compile time, and
        /// changing one means rebuilding those callers.
        /// </summary>
        public const string ApproveAll="approveall";
        public const string ApproveUser="approveuser";
        public const string ApproveMultipleUsers = "approvemultipleusers";
        public const string CountIndex = "indexcount";
        public const string UserItemCount = "useritemcount";
        public const string ApproveSender="approvesender";
        public const string QuarInfo="quarinfo";
        public const string RunRetentionNow="runretentionnow";
        public const string DeleteAll="deleteall";
        public const string DeleteForUser = "deleteforall";
        public const string DeleteForMultipleUser = "deleteformultipleuser";
    }
}
