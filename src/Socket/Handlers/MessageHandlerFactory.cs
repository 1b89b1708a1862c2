/*
 * Builds, once per factory, a table from message type string to a shared handler instance, and
 * GetHandler looks a type up in it. The string keys decide routing, not each handler's MessageType
 * property: 'match_found' maps to a handler that reports 'matchmaking:found'. Each handler object
 * is created here and reused for every later message of its type.
 */
using System.Collections.Generic;
using Summon3D.Socket.Messages;
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 消息处理器工厂 - 根据消息类型创建对应的处理器
/// </summary>
    public class MessageHandlerFactory {
        /// <summary>
        /// Filled only by RegisterHandlers during construction; because Add throws on a repeated
        /// key, registering a type twice makes the constructor fail with ArgumentException.
        /// </summary>
        private Dictionary<string, IMessageHandler> _handlers = new Dictionary<string, IMessageHandler>();

        public MessageHandlerFactory() {
            RegisterHandlers();
        }

        /// <summary>
        /// 注册所有消息处理器
        /// </summary>
        private void RegisterHandlers() {
            // 匹配相关
            _handlers.Add("matchmaking:joined", new MatchmakingJoinedHandler());
            _handlers.Add("matchmaking:found", new MatchmakingFoundHandler());
            _handlers.Add("match_found", new MatchmakingFoundHandler());
            _handlers.Add("matchmaking:cancelled", new MatchmakingCancelledHandler());
            _handlers.Add("matchmaking:left", new MatchmakingLeftHandler());

            // 战斗相关
            _handlers.Add("battle:start", new BattleStartHandler());
            _handlers.Add("battle:update", new BattleUpdateHandler());
            _handlers.Add("battle:end", new BattleEndHandler());
            _handlers.Add("battle:joined", new BattleJoinedHandler());
            _handlers.Add("battle:left", new BattleLeftHandler());

            // BP 相关
            _handlers.Add("bp_state", new BPStateHandler());
            _handlers.Add("bp_state_updated", new BPStateUpdatedHandler());
            _handlers.Add("action_turn", new ActionTurnHandler());
            _handlers.Add("bp_selection", new BPSelectionHandler());
            _handlers.Add("bp_action_error", new BPActionErrorHandler());
            _handlers.Add("bp_completed", new BPCompletedHandler());

            // 排序相关
            _handlers.Add("sorting_started", new SortingStartedHandler());
            _handlers.Add("sorting_completed", new SortingCompletedHandler());
            _handlers.Add("prepare_completed", new PrepareCompletedHandler());

            // 连接相关
            _handlers.Add("connected", new ConnectedHandler());
            _handlers.Add("error", new ErrorHandler());
        }

        /// <summary>
        /// 获取处理器
        /// </summary>
        public IMessageHandler GetHandler(string messageType) {
            // An unknown type gives the caller null rather than an exception, so the result must
            // be checked; a null messageType makes TryGetValue throw ArgumentNullException.
            _handlers.TryGetValue(messageType, out var handler);
            return handler;
        }
    }
}
