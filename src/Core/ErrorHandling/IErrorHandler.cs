/*
 * Defines a single entry point for reporting errors, each tagged with a category and an optional
 * code that is null when omitted.
 */
namespace Summon3D.Core.ErrorHandling
{
    // 统一错误处理接口
    public interface IErrorHandler
    {
        void HandleError(ErrorType errorType, string errorMessage, string errorCode = null);
    }

    // 错误类型枚举
    public enum ErrorType
    {
        NetworkError,       // 网络错误
        AuthenticationError,// 认证错误
        MatchmakingError,   // 匹配错误
        BattleError,        // 战斗错误
        BPError,            // BP错误
        JsonParseError,     // JSON解析错误
        UnknownError        // 未知错误
    }
}
