// Browser functions the Fenrilin screens call through IJSRuntime.

// Scrolls the chat's message list to the newest message.
window.chatMessagesScrollDown = function () {
    const container = document.getElementById('chat-messages');
    if (container) {
        container.scrollTop = container.scrollHeight;
    }
};

// Grows a textarea to fit its text; reset returns it to its single-row height.
window.applyAutoHeight = function (element, reset) {
    if (!element) {
        return;
    }
    element.style.height = 'auto';
    if (!reset) {
        element.style.height = element.scrollHeight + 'px';
    }
};

// Textareas with the feature-auto-height class follow their text as it is typed.
document.addEventListener('input', function (event) {
    if (event.target.classList && event.target.classList.contains('feature-auto-height')) {
        window.applyAutoHeight(event.target, false);
    }
});

const topScrollHandlers = new WeakMap();

// Calls the page's OnTopScroll whenever the element is scrolled to its top.
window.setTopScrollCallback = function (dotNetRef, element) {
    if (!element) {
        return;
    }
    const handler = function () {
        if (element.scrollTop <= 0) {
            dotNetRef.invokeMethodAsync('OnTopScroll');
        }
    };
    topScrollHandlers.set(element, handler);
    element.addEventListener('scroll', handler);
};

window.removeTopScrollCallback = function (dotNetRef, element) {
    const handler = element && topScrollHandlers.get(element);
    if (handler) {
        element.removeEventListener('scroll', handler);
        topScrollHandlers.delete(element);
    }
    dotNetRef.dispose();
};
