/*
 * Lists the current user's blocked conversations and lets each one be unblocked. The list is
 * rebuilt on every render by filtering App.State.User.Conversations.Values on IsBlocked. When
 * nothing is blocked, an empty-state heading is shown instead. Each row shows the conversation
 * name, and the number only for external-number conversations. Unblock shows a busy overlay, asks
 * UserStateRepository to unblock the conversation's Ref, and logs any failure without rethrowing
 * it. A row leaves the list only once its IsBlocked value in the app state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fenrilin.UI.Components;
using Fenrilin.UI.Infrastructure;
using Fenrilin.UI.Layouts;
using Fenrilin.UI.Services;
using Fenrilin.User;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace Fenrilin.UI.MenuPages
{
    public class BlockedContactsPage : FenrilinPage<BlockedNumberPageState>
    {
        /// <summary>
        /// Blazor sets [Inject] properties before initialization, and default! only silences the
        /// nullable warning until then.
        /// </summary>
        [Inject] private DialogService _dialogService { get; set; } = default!;
        [Inject] private UserStateRepository _userStateRepository { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<TopDrawerLayout>(0);
            __builder.AddAttribute(1, "Header", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<Fenrilin.UI.Components.SettingsPageHeader>(2);
                __builder2.AddAttribute(3, "Header", "Blocked contacts");
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "w-full h-full flex flex-col py-2");
                // The empty-state heading sits above the list container, which is still emitted
                // and simply has no rows.
                if (!App.State.User.Conversations.Values.Any(c => c.IsBlocked)) {
                    __builder2.AddMarkupContent(7, "<h3 class=\"text-center p-4\">You haven\'t blocked anyone yet</h3>");
                }
                __builder2.OpenElement(8, "div");
                __builder2.AddAttribute(9, "class", "flex-1 flex flex-col space-y-6 overflow-y-auto");
                // Rows follow the enumeration order of Conversations.Values with no sorting, and
                // the using block disposes the enumerator.
                using (IEnumerator<Fenrilin.Api.Contracts.ConversationInfo> enumerator = App.State.User.Conversations.Values.Where(c => c.IsBlocked).GetEnumerator()) {
                    while (enumerator.MoveNext()) {
                        var conversation = enumerator.Current;
                        // Sequence numbers 10 to 27 repeat for every row and no key is set, so
                        // Blazor matches rows by position when it diffs.
                        __builder2.OpenElement(10, "div");
                        __builder2.AddAttribute(11, "class", "flex items-center text-center w-full space-x-4");
                        __builder2.AddMarkupContent(12, "<img class=\"w-10 h-full\" src=\"_content/Fenrilin/images/avatar.svg\" alt>\n                        ");
                        __builder2.OpenElement(13, "div");
                        __builder2.AddAttribute(14, "class", "flex flex-col flex-1 items-start");
                        __builder2.OpenElement(15, "span");
                        __builder2.AddContent(16, GetContactName(conversation));
                        __builder2.CloseElement();
                        // A null result skips the grey number line. For example, a conversation
                        // whose Ref.Type is not ExternalNumber shows only its name.
                        var contactNumber = GetContactNumber(conversation);
                        if (contactNumber != null) {
                            __builder2.OpenElement(17, "span");
                            __builder2.AddAttribute(18, "class", "text-gray-400 text-xs");
                            __builder2.AddContent(19, contactNumber);
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(20, "\n                        ");
                        __builder2.OpenElement(21, "div");
                        __builder2.AddAttribute(22, "class", "text-orange-dark text-center p-2 flex items-center justify-center text-xs");
                        __builder2.OpenElement(23, "div");
                        // The touchstart and click handlers both call Unblock. The click handler
                        // is wrapped in Utils.PreventOnMobile. Each lambda captures the
                        // conversation local declared inside the loop, so each row acts on its own
                        // conversation.
                        __builder2.AddAttribute(24, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, () => Unblock(conversation)));
                        __builder2.AddAttribute(25, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Fenrilin.Infrastructure.Utils.PreventOnMobile(() => Unblock(conversation))));
                        __builder2.AddAttribute(26, "class", "cursor-pointer");
                        __builder2.AddContent(27, "Unblock");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            // SubscribeToAppState runs before the base class initialization.
            SubscribeToAppState();

            base.OnInitialized();
        }

        private string GetContactName(Fenrilin.Api.Contracts.ConversationInfo conversation) => conversation.Name;

        private string? GetContactNumber(Fenrilin.Api.Contracts.ConversationInfo conversation) 
            => conversation.Ref.Type != Fenrilin.Api.Contracts.ConversationType.ExternalNumber 
                ? null 
                : conversation.Ref.Reference;

        private async Task Unblock(Fenrilin.Api.Contracts.ConversationInfo conversation)
        {
            try {
                // The overlay is disposed when the using block exits, including when
                // UnblockConversation throws, before the catch runs.
                using (_dialogService.ShowBusyOverlay(null)) {
                    // Requests a re-render before the awaited call, while the overlay is open.
                    StateHasChanged();
                    // The call passes the current App.State.User and only the conversation's Ref,
                    // not the whole ConversationInfo.
                    await _userStateRepository.UnblockConversation(App.State.User, conversation.Ref);
                }
            } catch (Exception ex) {
                // The failure is logged and swallowed, so the method shows the user no error.
                App.Logger.LogError(ex, "Failed to unblock contact");
            }
        }
    }
}
