/*
 * Renders one chat conversation as a Blazor page built by hand with RenderTreeBuilder: a header, a
 * scrolling message list, a composer and a chat-settings panel that slides over the page. The
 * conversation and its loaded messages are read through App and State on each render. Sending,
 * resending, marking read and pulling incoming messages go out as mediator commands; renaming and
 * message loading go through repositories. On navigation the page loads a window of 20 messages
 * and scrolls down, and a JavaScript scroll-to-top callback later grows that window by 20 through
 * a debounced handler. GetMessagesToRender and OnAfterRenderAsync share the _messagesChanged flag,
 * so the list scrolls down only when a newer message arrives.
 */
using Fenrilin.Api.Contracts;
using Fenrilin.Commands;
using Fenrilin.Framework.Events;
using Fenrilin.Infrastructure;
using Fenrilin.Messaging;
using Fenrilin.User;
using Fenrilin.UI.Components;
using Fenrilin.UI.Infrastructure;
using Fenrilin.UI.Layouts;
using Fenrilin.UI.Services;
using Fenrilin.Framework.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Utils = Fenrilin.Infrastructure.Utils;

namespace Fenrilin.UI.Pages
{
    /// <summary>
    /// Page bound to ChatState. State.Conversation.Reference selects both the conversation metadata
    /// and the message window, so the members below read the active conversation through the two
    /// lookup properties instead of storing it.
    /// </summary>
    public class ChatPage : FenrilinPage<ChatState>
    {
        /// <summary>
        /// Captured from the chat-messages div during rendering and passed to the JavaScript scroll
        /// callbacks. It keeps its default value until the first render completes, which is why
        /// registration waits for OnAfterRenderAsync.
        /// </summary>
        private ElementReference _messageContainer = default;
        /// <summary>
        /// Text shared by both composer textareas through their bindings. It is reset to null after
        /// a text send but stays as typed when the send goes out as media.
        /// </summary>
        private string _currentMessage;
        /// <summary>
        /// Working copy of the name edited in the rename dialog. It is seeded with the current name
        /// each time the dialog opens.
        /// </summary>
        private string _newChatName = "";
        private ElementReference _messageInput = default;
        /// <summary>
        /// Image chosen for sending. While it is set, the send action sends it instead of the typed
        /// text, and the composer shows a preview row with a cancel control.
        /// </summary>
        private MediaFileInfo _attachedMedia;
        /// <summary>
        /// Last ordered message array seen by GetMessagesToRender. Because it starts empty, the
        /// first non-empty list always counts as a new newest message and triggers a scroll down.
        /// </summary>
        private IEnumerable<Message> _mostRecentlyRenderedMessages = Enumerable.Empty<Message>();
        /// <summary>
        /// Set during rendering when the newest message changes, and cleared in OnAfterRenderAsync
        /// after JavaScript is asked to scroll down.
        /// </summary>
        private bool _messagesChanged = false;

        [Inject] private ILogger<ChatPage> _logger { get; set; }
        [Inject] private DialogService _dialogService { get; set; }
        [Inject] private Mediator _mediator { get; set; }
        [Inject] private UserStateRepository _userStateRepository { get; set; }
        [Inject] private MessageRepository _messageRepository { get; set; }
        /// <summary>
        /// Second DialogService injection next to _dialogService. The page uses the two
        /// interchangeably for overlays, errors and dialogs.
        /// </summary>
        [Inject] private DialogService _popup { get; set; }
        [Inject] private IJSRuntime JsRuntime { get; set; }

        /// <summary>
        /// Message window for the active conversation, looked up in App.MessageContainer by the
        /// conversation reference on every access.
        /// </summary>
        private MessageWindow MessageWindow => App.MessageContainer[State.Conversation.Reference];
        /// <summary>
        /// Falls back to ConversationInfo.Empty when the reference is not among the user's
        /// conversations, so the header text and the unread checks need no null check.
        /// </summary>
        private ConversationInfo Conversation => App.User.Conversations.TryGetValue(State.Conversation.Reference, out var conversation) ? conversation : ConversationInfo.Empty;

        // Debounce is necessary because on first load the onScrollTop event is called many times.
        private Func<Task> OnTopScrollEvent = null;

        /// <summary>
        /// Lays out the drawer layout with its header and content, then a full-size overlay for the
        /// chat menu. When IsChatMenuVisible is false, the wrapper and the backdrop get
        /// pointer-events-none, so the invisible overlay does not swallow taps on the chat
        /// underneath.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TopDrawerLayout>(0);
            builder.AddAttribute(1, "Header", (RenderFragment)BuildHeader);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildChatContent);
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "absolute h-full w-full pl-5 overflow-hidden top-0 " + (App.State.IsChatMenuVisible ? "" : "pointer-events-none"));
            builder.OpenElement(5, "div");
            // The backdrop closes the menu on click through Utils.PreventOnMobile and on
            // touchstart directly. The three-dot button and the send button use the same pairing.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Utils.PreventOnMobile(new Action(() => App.HideChatMenu()))));
            builder.AddAttribute(7, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, new Action(() => App.HideChatMenu())));
            builder.AddAttribute(8, "class", "absolute h-full w-full bg-gray-500 left-0 top-0 transition-[opacity] duration-500 " + (App.State.IsChatMenuVisible ? "opacity-90" : "opacity-0 pointer-events-none"));
            builder.CloseElement();
            builder.OpenElement(9, "div");
            // The settings panel takes three quarters of the width and slides in by moving its
            // right edge from -right-full to right-0 over 500 ms.
            builder.AddAttribute(10, "class", "h-full w-3/4 absolute transition-[right] duration-500 " + (App.State.IsChatMenuVisible ? "right-0" : "-right-full"));
            builder.OpenComponent<ChatSettingsPage>(11);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Header row: the back link, the conversation name, and the three-dot button that opens
        /// the chat menu for this conversation.
        /// </summary>
        private void BuildHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "flex items-center justify-between w-full pl-0 pr-4");
            builder.OpenComponent<BackToRecentChats>(22);
            builder.CloseComponent();

            builder.OpenElement(23, "div");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "flex flex-col");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "px-2 py-1");
            // Tapping the name opens the rename dialog. OpenSetConversationNameDialog ignores the
            // tap for support conversations.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSetConversationNameDialog));
            builder.AddContent(29, Conversation.TruncatedName());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<ThreeDotButton>(30);
            builder.AddAttribute(31, "OnClick", Utils.PreventOnMobile(new Action(() => App.ShowChatMenu(Conversation))));
            builder.AddAttribute(32, "OnTouchStart", new Action(() => App.ShowChatMenu(Conversation)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the message list and the composer. The list div carries the chat-messages id and
        /// the element reference that the JavaScript scroll helpers use.
        /// </summary>
        private void BuildChatContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "h-full flex flex-col");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "id", "chat-messages");
            builder.AddAttribute(44, "class", "flex-1 overflow-y-auto");
            builder.AddElementReferenceCapture(45, value => _messageContainer = value);
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "flex flex-col space-y-2 text-base");
            // GetMessagesToRender also updates the auto-scroll flag, so it has to run during
            // rendering, before OnAfterRenderAsync reads that flag. Hidden messages are skipped
            // before BuildMessage runs.
            foreach (var message in GetMessagesToRender())
            {
                if (Hidden(message)) continue;
                BuildMessage(builder, message);
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "w-full flex flex-col p-1 relative");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "h-full flex-1 px-2 py-2");
            // The preview row appears only while an attachment is pending. Its cross icon clears
            // the attachment through CancelAttachment.
            if (_attachedMedia != null)
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "flex h-16");
                builder.AddMarkupContent(54, "<div class=\"h-16\"><div>Attached file</div></div>");
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAttachment));
                builder.AddMarkupContent(57, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-6 w-6 text-red-500\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(58, "div");
            // When the user state is disabled, the whole input row is faded and made
            // non-interactive with CSS classes.
            builder.AddAttribute(59, "class", "flex space-x-1 items-center w-full mb-2 " + (App.User.UserState.IsDisabled ? "opacity-25 pointer-events-none" : ""));

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "relative overflow-hidden");
            builder.AddMarkupContent(62, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-5 w-5\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"1\" d=\"M4 16l4.586-4.586a2 2 0 012.828 0L16 16m-2-2l1.586-1.586a2 2 0 012.828 0L20 14m-6-6h.01M6 20h12a2 2 0 002-2V6a2 2 0 00-2-2H6a2 2 0 00-2 2v12a2 2 0 002 2z\"></path></svg>");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "absolute opacity-0 left-0 top-0");
            // The file input sits transparent on top of the image icon, so tapping the icon opens
            // the picker. The accept attribute limits the picker to JPEG, GIF and PNG, and
            // LoadFilesImage checks the file name again.
            builder.OpenComponent<InputFile>(65);
            builder.AddAttribute(66, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadFilesImage));
            builder.AddAttribute(67, "accept", "image/jpeg,image/gif,image/png");
            builder.AddAttribute(68, "class", "w-5");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "flex-1 relative h-10");
            // Both textareas bind to _currentMessage and carry the feature-auto-height class. This
            // transparent one has no key handler or element reference; the visible one below
            // handles Enter and is the element passed to applyAutoHeight after a send.
            builder.OpenElement(71, "textarea");
            builder.AddAttribute(72, "rows", "1");
            builder.AddAttribute(73, "class", "opacity-0 w-full bg-gray-100 px-4 py-2 mr-2 rounded-lg absolute bottom-0 inset-x-0 text-base outline-none text-sm text-gray-400 resize-none placeholder:text-sm feature-auto-height");
            builder.AddAttribute(74, "placeholder", "Type a Message");
            builder.AddAttribute(75, "value", BindConverter.FormatValue(_currentMessage));
            builder.AddAttribute(76, "oninput", EventCallback.Factory.CreateBinder(this, value => _currentMessage = value, _currentMessage));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(77, "textarea");
            builder.AddAttribute(78, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            builder.AddAttribute(79, "rows", "1");
            builder.AddAttribute(80, "class", "w-full bg-gray-100 pl-4 pr-6 py-2 mr-2 rounded-lg border border-black absolute bottom-0 inset-x-0 text-base outline-none text-sm text-gray-400 resize-none placeholder:text-sm feature-auto-height");
            builder.AddAttribute(81, "placeholder", "Type a Message");
            builder.AddAttribute(82, "value", BindConverter.FormatValue(_currentMessage));
            builder.AddAttribute(83, "oninput", EventCallback.Factory.CreateBinder(this, value => _currentMessage = value, _currentMessage));
            builder.SetUpdatesAttributeName("value");
            builder.AddElementReferenceCapture(84, value => _messageInput = value);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "flex items-center justify-center");
            builder.OpenElement(87, "div");
            // Click goes through Utils.PreventOnMobile, while touchend calls SendMessage directly.
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Utils.PreventOnMobile(new Func<Task>(SendMessage))));
            builder.AddAttribute(89, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, SendMessage));
            builder.AddAttribute(90, "class", "w-10 h-10");
            builder.AddMarkupContent(91, "<div class=\"w-full h-full flex-1 flex items-center justify-center bg-gradient-to-br from-yellow-300 to-red-400 rounded-lg\"><img src=\"_content/Fenrilin/images/send-black.png\" class=\"w-4 h-4\"></div>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one message: its attachments, then either a bare timestamp (when there is no
        /// text) or a bubble with a tail, a timestamp and, for outgoing messages, the delivery
        /// status. Bubble colour, tail fill and tail mirroring all follow the message direction.
        /// </summary>
        private void BuildMessage(RenderTreeBuilder builder, Message message)
        {
            var isOutgoing = message.Direction == MessageDirection.Outgoing;
            var alignment = isOutgoing ? "items-end" : "items-start";
            // The timestamp is converted to local time and formatted as a two-digit month/day/year
            // with 12-hour time and AM/PM.
            var timestamp = message.GetDateTime().ToLocalTime().ToString("MM/dd/yy hh:mm tt");

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class");
            if (message.MediaUrls != null)
            {
                // Attachment URLs ending in .txt are never shown. Image URLs render as a linked
                // thumbnail that opens in a new tab; other URLs render as a text link labelled by
                // GetAttachedMediaText.
                foreach (var url in message.MediaUrls.Where(u => !u.EndsWith(".txt")))
                {
                    if (IsImage(url))
                    {
                        builder.OpenElement(102, "a");
                        builder.AddAttribute(103, "href", url);
                        builder.AddAttribute(104, "target", "_blank");
                        builder.OpenElement(105, "img");
                        builder.AddAttribute(106, "src", url);
                        builder.AddAttribute(107, "class", "w-full h-full rounded object-cover");
                        builder.AddAttribute(108, "alt", "Attached image");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(109, "a");
                        builder.AddAttribute(110, "href", url);
                        builder.AddAttribute(111, "target", "_blank");
                        builder.AddAttribute(112, "class", "underline text-sm text-blue-500");
                        builder.AddContent(113, GetAttachedMediaText(url));
                        builder.CloseElement();
                    }
                }
            }
            builder.CloseElement();

            // Messages with blank content get only a timestamp and return early, so they show no
            // delivery status and no resend button.
            if (string.IsNullOrWhiteSpace(message.Content))
            {
                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "text-xs text-gray-400 text-right " + alignment);
                builder.AddContent(116, timestamp);
                builder.CloseElement();
                return;
            }

            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "inline-flex flex-col space-y-3 justify-start w-full " + alignment);
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "flex flex-col min-w-1/3 max-w-full " + alignment);
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "w-full px-3 py-2 break-words rounded-tr-lg text-sm tracking-wide leading-normal rounded-tl-lg " + (isOutgoing ? "text-black rounded-bl-lg bg-gray-300" : "text-black rounded-br-lg bg-gradient-to-br from-orange-light to-orange-dark"));
            // ProcessMessageContent HTML-encodes the text before adding its own anchor and spacer
            // markup, and the result is emitted as raw markup.
            builder.AddContent(123, (MarkupString)ProcessMessageContent(message));
            builder.CloseElement();
            builder.OpenElement(124, "svg");
            builder.AddAttribute(125, "width", "5.7908826mm");
            builder.AddAttribute(126, "height", "2.1103697mm");
            builder.AddAttribute(127, "class", "mt-[-1px] " + (isOutgoing ? "scale-x-[-1]" : ""));
            builder.AddAttribute(128, "viewBox", "0 0 5.7908826 2.1103697");
            builder.AddAttribute(129, "fill", isOutgoing ? "#d1d5db" : "#ff9e56");
            builder.AddMarkupContent(130, "<g transform=\"translate(-141.49146,-60.176958)\"><g transform=\"matrix(0.26458333,0,0,0.26458333,141.49146,38.757958)\"><path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M 0,80.973216 V 85.8914 c 0,2.2732 2.4362,3.7355 4.45952,2.6993 5.00171,-2.5617 12.99238,-6.464 17.42728,-7.637 z\"></path></g></g>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(131, "p");
            builder.AddAttribute(132, "class", "text-xs " + alignment + " text-gray-400");
            builder.AddContent(133, timestamp);
            builder.OpenElement(134, "span");
            builder.AddAttribute(135, "class", "text-[0.7rem] opacity-75");
            // Status text appears only for outgoing messages, and any status other than the four
            // listed shows no text.
            if (isOutgoing)
            {
                if (message.Status == MessageStatus.Sent)
                {
                    builder.AddMarkupContent(136, "<span>Sent</span>");
                }
                else if (message.Status == MessageStatus.Delivered)
                {
                    builder.AddMarkupContent(137, "<span>Delivered</span>");
                }
                else if (message.Status == MessageStatus.NotDelivered)
                {
                    builder.AddMarkupContent(138, "<span>Not Delivered</span>");
                }
                else if (message.Status == MessageStatus.DeliveryNotConfirmed)
                {
                    builder.AddMarkupContent(139, "<span>Delivery Not Confirmed</span>");
                }

                // Resend is offered for NotDelivered and DeliveryNotConfirmed. The lambda captures
                // this message, so each button resends its own message.
                if (message.Status == MessageStatus.NotDelivered || message.Status == MessageStatus.DeliveryNotConfirmed)
                {
                    builder.OpenElement(140, "button");
                    builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResendMessage(message)));
                    builder.AddAttribute(142, "class", "text-blue-600 underline px-1");
                    builder.AddContent(143, "resend");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Subscribes to app state and builds the top-scroll handler, debounced at 100 ms, before
        /// the base initialization runs. MessageWindow is read when the handler fires, so each load
        /// targets the conversation active at that moment and asks for its current size plus 20;
        /// for example, a window of 20 grows to 40.
        /// </summary>
        protected override void OnInitialized()
        {
            this.SubscribeToAppState(AppStateChanged);
            OnTopScrollEvent = SynchronizationHelpers.DebounceActionFactory(() => InvokeAsync(() => _messageRepository.MakeSureWindowLoaded(MessageWindow, MessageWindow.Size + 20)), TimeSpan.FromMilliseconds(100));

            base.OnInitialized();
        }

        /// <summary>
        /// On the first render the container reference exists, so the page registers itself with
        /// JavaScript as the scroll-to-top target and queues the matching removal for disposal with
        /// the same object reference and element. On any render after _messagesChanged was set, it
        /// clears the flag and asks JavaScript to scroll to the bottom. These JS calls are not
        /// awaited.
        /// </summary>
        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                var pageReference = DotNetObjectReference.Create(this);
                JsRuntime.InvokeVoidAsync("setTopScrollCallback", pageReference, _messageContainer);

                base.OnDispose(() => JsRuntime.InvokeVoidAsync("removeTopScrollCallback", pageReference, _messageContainer));
            }

            if (_messagesChanged)
            {
                _messagesChanged = false;
                JsRuntime.InvokeVoidAsync("chatMessagesScrollDown");
            }

            return base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Called from JavaScript through the DotNetObjectReference registered on the first render.
        /// It does nothing until OnInitialized has created the debounced handler.
        /// </summary>
        [JSInvokable]
        public async Task OnTopScroll()
        {
            if (OnTopScrollEvent is not null)
            {
                await OnTopScrollEvent();
            }
        }

        /// <summary>
        /// Re-renders on the component's dispatcher whenever the state instance changes. It also
        /// marks the active conversation read whenever that conversation has unread messages while
        /// the app is on a ChatState, so messages that arrive while the chat is open are marked
        /// read.
        /// </summary>
        private void AppStateChanged(FenrilinState old, FenrilinState current)
        {
            if (old != current) InvokeAsync(StateHasChanged);
            if (Conversation.HasUnreadMessages && App.NavigationState is ChatState)
            {
                // Mark the conversation as read if it's the active one
                _mediator.Send(new MarkConversationReadCommand(Conversation));
            }
        }

        /// <summary>
        /// For free users, counts conversations that are not support conversations. If the count
        /// reaches the allowance, a message appears whose action opens the upgrade page; with an
        /// allowance of 3 and 3 such conversations, 3 &gt;= 3 shows it. The page itself still
        /// opens.
        /// </summary>
        protected override void OnNavigatedTo()
        {
            if (!App.User.HasValidSubscription)
            {
                if (App.User.Conversations.Values.Where(c => !c.IsSupport()).Count() >= App.User.TotalConversationsAllowed)
                {
                    _dialogService.ShowMessage($"You have already used the {App.User.TotalConversationsAllowed} conversations allowed for free users, [nav=\"#UpgradeState\"]upgrade[/nav] to review the contents of this text.", () => App.NavigateTo<UpgradeState>());
                }
            }
        }

        /// <summary>
        /// Runs the arrival steps in order. With no phone numbers it leaves for the expired-number
        /// page. Otherwise it drops any attachment left from a previous visit, requests a pull of
        /// incoming messages without a notification, marks the conversation read, loads the first
        /// 20 messages, and only after that load completes asks JavaScript to scroll down.
        /// </summary>
        protected override async Task OnNavigatedToAsync()
        {

            if (App.User.UserState.PhoneNumbers.IsEmpty)
            {
                App.NavigateTo<ExpiredNumberState>();
                return;
            }

            _attachedMedia = null;
            _mediator.Send(new PullIncomingMessagesCommand(ShowNewMessagesNotification: false));


            if (Conversation.HasUnreadMessages && App.NavigationState is ChatState)
            {
                // Mark the conversation as read if it's the active one
                _mediator.Send(new MarkConversationReadCommand(Conversation));
            }

            await _messageRepository.MakeSureWindowLoaded(MessageWindow, 20);
            await JsRuntime.InvokeVoidAsync("chatMessagesScrollDown");
        }

        /// <summary>
        /// Support conversations cannot be renamed. For the others, the edit field starts from the
        /// current name.
        /// </summary>
        private void OpenSetConversationNameDialog()
        {
            if (Conversation.IsSupport()) return;
            _newChatName = Conversation.Name;
            _dialogService.ShowDialog(ChangeConversationNameDialog());
        }

        /// <summary>
        /// Dialog content for renaming: a text input bound to _newChatName, a Change button that
        /// calls SetConversationName, and a Cancel button that closes the overlay.
        /// </summary>
        private RenderFragment ChangeConversationNameDialog() => builder =>
        {
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "flex flex-col space-y-4 items-center");
            builder.AddMarkupContent(202, "<div class=\"text-lg\">Change chat name to: </div>");
            builder.OpenElement(203, "input");
            builder.AddAttribute(204, "type", "text");
            builder.AddAttribute(205, "class", "w-full bg-gray-50 rounded-lg p-2 overflow-hidden");
            builder.AddAttribute(206, "placeholder", "Display Name");
            builder.AddAttribute(207, "value", BindConverter.FormatValue(_newChatName));
            builder.AddAttribute(208, "oninput", EventCallback.Factory.CreateBinder(this, value => _newChatName = value, _newChatName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "class", "flex space-x-4");
            builder.OpenElement(211, "button");
            builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetConversationName));
            builder.AddAttribute(213, "class", "px-2 py-1 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-white text-sm");
            builder.AddContent(214, "Change");
            builder.CloseElement();
            builder.OpenElement(215, "button");
            builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _popup.HideOverlay()));
            builder.AddAttribute(217, "class", "px-2 py-1 rounded bg-gray-600 text-center text-white text-sm");
            builder.AddContent(218, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        };

        /// <summary>
        /// Applies the rename only when the new name differs from the current one, is not blank and
        /// is under 128 characters, so 127 at most. Otherwise the click does nothing and the dialog
        /// stays open. The busy overlay is scoped to the try block, so it is disposed before the
        /// catch shows the error.
        /// </summary>
        private async Task SetConversationName()
        {
            if (_newChatName != Conversation.Name && !string.IsNullOrWhiteSpace(_newChatName) && _newChatName.Length < 128)
            {
                _dialogService.HideOverlay();
                try
                {
                    using var _ = _dialogService.ShowBusyOverlay();
                    StateHasChanged();
                    await _userStateRepository.ChangeConversationName(App.State.User, Conversation.Ref, _newChatName);
                }
                catch (Exception e)
                {
                    App.Logger.LogError(e, "Failed to change chat name");
                    _dialogService.ShowError("Failed to change chat name");
                }
            }
        }

        /// <summary>
        /// A user without phone numbers may still send in conversations of type User; for any other
        /// type the send is blocked with a dialog that links to the expired-number page. A pending
        /// attachment is sent instead of the typed text, and the text stays in the box. Blank text
        /// with no attachment sends nothing and skips the auto-height call.
        /// </summary>
        private async Task SendMessage()
        {
            if (!App.User.UserState.PhoneNumbers.Any() && State.Conversation.Type != ConversationType.User)
            {
                _dialogService.ShowDialog(builder =>
                {
                    builder.OpenElement(300, "div");
                    builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToExpiredNumber));
                    builder.AddContent(302, "Your number has expired, tap here to fix it");
                    builder.CloseElement();
                }, showGenericMessageIfNoOverlay: false);

                return;
            }

            if (_attachedMedia != null)
            {
                SendMediaMessage(_attachedMedia);
                _attachedMedia = null;
            }
            else
            {
                var toSend = _currentMessage;
                if (string.IsNullOrWhiteSpace(toSend))
                {
                    return;
                }

                Mediator.Send(new InitiateTextMessageCommand(toSend, State.Conversation));
                _currentMessage = null;
            }

            // Resizes the visible textarea after the send, using the captured input reference.
            await JsRuntime.InvokeVoidAsync("applyAutoHeight", _messageInput, true);
        }

        private void SendMediaMessage(MediaFileInfo attachedMedia)
        {
            Mediator.Send(new InitiateMediaMessageCommand(attachedMedia, State.Conversation));
        }

        /// <summary>
        /// Any key reported as Enter sends the message, including with modifier keys, because no
        /// modifier is checked.
        /// </summary>
        private async Task OnKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                await SendMessage();
            }
        }

        private async Task LoadFilesVideo(InputFileChangeEventArgs e)
        {
            long maxFileSize = 1024 * 1024 * 30;
            try
            {
                var files = e.GetMultipleFiles(maximumFileCount: 1);
                foreach (var file in files)
                {
                    using var _ = _popup.ShowBusyOverlay();
                    var contentType = file.ContentType;
                    await using Stream stream = file.OpenReadStream(maxFileSize);
                    var temporaryFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    await using var fs = new FileStream(temporaryFile, FileMode.Create);
                    await stream.CopyToAsync(fs);
                    _attachedMedia = new MediaFileInfo(temporaryFile, file.Name, contentType, true);
                }
            }
            catch (Exception exc)
            {
                _popup.ShowError("Couldn't load video: " + exc.Message);
                _logger.LogError(exc, "Couldn't load video");
            }
        }

        /// <summary>
        /// Takes the single selected file if its name has an image extension and has the browser
        /// convert it to JPEG within 1920 by 1080. It copies the result into a randomly named file
        /// in the temp folder, reading at most 10 × 1024 × 1024 = 10,485,760 bytes. Reading a
        /// larger stream throws, and the catch reports that failure like any other and logs it.
        /// </summary>
        private async Task LoadFilesImage(InputFileChangeEventArgs e)
        {
            long maxFileSize = 1024 * 1024 * 10;
            try
            {
                // Files whose names do not end in .jpg, .jpeg, .png or .gif are ignored silently,
                // before any overlay is shown.
                if (!IsImage(e.File.Name)) return;
                using var _ = _popup.ShowBusyOverlay();
                var file = await e.File.RequestImageFileAsync("image/jpeg", 1920, 1080);
                await using Stream stream = file.OpenReadStream(maxFileSize);
                var temporaryFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                await using var fs = new FileStream(temporaryFile, FileMode.Create);
                await stream.CopyToAsync(fs);
                _logger.LogInformation("created: " + temporaryFile);
                // Uses the converted file's name and content type, not those of the original
                // upload.
                _attachedMedia = new MediaFileInfo(temporaryFile, file.Name, file.ContentType, true);
            }
            catch (Exception exc)
            {
                _popup.ShowError("Couldn't load image");
                _logger.LogError(exc, "Couldn't load image");
            }
        }

        private void CancelAttachment()
        {
            _attachedMedia = null;
        }

        /// <summary>
        /// A message flagged IsHidden is left out of the list for users without a valid
        /// subscription. A null message is not treated as hidden.
        /// </summary>
        private bool Hidden(Message message)
        {
            if (message is not null && message.IsHidden && !App.State.User.HasValidSubscription)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches on the file extension only, ignoring case, so a URL with anything after the
        /// extension does not count as an image.
        /// </summary>
        private bool IsImage(string filename)
        {
            if (filename == null) return false;
            return filename.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                filename.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                filename.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                filename.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsVideo(string filename)
        {
            if (filename == null) return false;
            return filename.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                filename.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ||
                filename.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) ||
                filename.EndsWith(".wmv", StringComparison.OrdinalIgnoreCase) ||
                filename.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the link label for attachments that are not images. A name that splits on "___"
        /// into exactly two parts shows the second part, so abc___report.pdf shows report.pdf; any
        /// other split falls back to a video or generic label chosen by extension.
        /// </summary>
        private string GetAttachedMediaText(string filename)
        {
            if (filename == null) return "";
            var split = filename.Split("___");
            if (split.Length == 2) return split[1];
            if (IsVideo(filename)) return "Link to video";
            return "Link to attached file";
        }

        private static string ProcessMessageContent(Message message)
        {
            return
                Regex.Replace(
                    Regex.Replace(
                        System.Web.HttpUtility.HtmlEncode(message.Content),
                        @"(((http|https):\/\/)?[\w\-_]+(\.[\w\-_]+)+([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?)",
                        "<a href=\"$1\" target=\"_blank\" rel=\"noopener noreferrer\">$1</a>"
                    ),
                    "<a href=\"(?!http|https)+", "<a href=\"https://"
                ).Replace("\n", "<div class=\"h-3\"></div>");
        }

        private void NavigateToExpiredNumber()
        {
            App.NavigateTo<ExpiredNumberState>();
        }

        private void ResendMessage(Message message)
        {
            this.Mediator.Send(new ResendMessageCommand(message));
        }

        /// <summary>
        /// Orders the window's messages by Timestamp on every call and returns them as an array.
        /// </summary>
        private IEnumerable<Message> GetMessagesToRender()
        {
            var toRender = MessageWindow.Messages.OrderBy(m => m.Timestamp).ToArray();

            // This runs on every render. The auto-scroll flag is set only when the newest message
            // differs from the last rendered one, so re-renders for menus, dialogs or typing, and
            // older messages loaded on a scroll up, leave the scroll position alone. The checks use
            // Message equality, so they depend on how Message defines equality.
            if (!_mostRecentlyRenderedMessages.SequenceEqual(toRender))
            {
                // For example, after A,B has rendered, loading an older Z gives Z,A,B: the
                // sequences differ but both end with B, so the flag is unchanged. A new C gives
                // A,B,C, and B differs from C, so the flag is set. The |= keeps a pending true
                // until OnAfterRenderAsync clears it.
                _messagesChanged |= !Equals(_mostRecentlyRenderedMessages.LastOrDefault(), toRender.LastOrDefault());
                _mostRecentlyRenderedMessages = toRender;
            }

            return toRender;
        }
    }
}
