/*
 * String constants naming the two command operations, create and delete, and the three states a
 * command result can take.
 */
namespace McuRouter
{
    public static class OnBoardUICommandOperation
    {
        public const string Create = "Create";
        public const string Delete = "Delete";
    }
    public static class OnBoardUICommandState
    {
        public const string Success = "Success";
        public const string Failure = "Failure";
        public const string Pending = "Pending";
    }
}
