/*
 * Maps an update to the user it came from, choosing the field by update type.
 */
using System;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.InlineQueryResults;

namespace Telegram
{
    public static class ExtensionsBot
    {
        public static User GetUser(this Update update)
        {
            // Member-change updates give the user from the new member record, and poll answers use
            // User rather than From. Any type not listed throws ArgumentException naming that
            // type.
            return update.Type switch
            {
                UpdateType.Message => update.Message.From,
                UpdateType.InlineQuery => update.InlineQuery.From,
                UpdateType.CallbackQuery => update.CallbackQuery.From,
                UpdateType.PreCheckoutQuery => update.PreCheckoutQuery.From,
                UpdateType.ShippingQuery => update.ShippingQuery.From,
                UpdateType.ChosenInlineResult => update.ChosenInlineResult.From,
                UpdateType.PollAnswer => update.PollAnswer.User,
                UpdateType.MyChatMember => update.MyChatMember.NewChatMember.User,
                UpdateType.ChatMember => update.ChatMember.NewChatMember.User,
                UpdateType.EditedMessage => update.EditedMessage.From,
                _ => throw new ArgumentException($"Unsupported update type {update.Type}.")
            };
        }
    }
}
