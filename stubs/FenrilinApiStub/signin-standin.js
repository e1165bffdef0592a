// Stand-in for the email-link sign-in service (window.firebase as WebAuthService calls it).
// Load it from the stub API's origin, e.g. <script src="http://127.0.0.1:5080/signin-standin.js">:
// it talks to the stub at the origin it was loaded from. The stub "mails" the link by printing it
// on its console and keeping it in GET /signin/outbox/{email}.
(function () {
    const stubOrigin = new URL(document.currentScript.src).origin;

    async function post(path, body) {
        const response = await fetch(stubOrigin + path, {
            method: 'POST',
            headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify(body)
        });
        const text = await response.text();
        if (!response.ok) {
            throw new Error(text || response.statusText);
        }
        return text;
    }

    window.firebase = {
        // Asks the stub to "mail" returnUrl plus &email=...&oobCode=<one-time code>.
        signinWithEmailLink: async function (email, returnUrl) {
            await post('/signin/send-link', { email: email, returnUrl: returnUrl });
        },
        // Trades the link's one-time code for the LoginRequest JSON and hands it to VerifySuccess;
        // an unknown or used code rejects with the stub's message.
        verifyEmailLink: async function (dotNetRef, link) {
            const loginRequestJson = await post('/signin/verify', { link: link });
            await dotNetRef.invokeMethodAsync('VerifySuccess', loginRequestJson);
        }
    };
})();
