// Focus handling after view changes, called by PlatoonApp through JS interop.
window.titanNavigation = {
    // Moves focus to the main content of the new view and scrolls it back to the top.
    reset: function (element) {
        if (!element) return;
        element.scrollTop = 0;
        window.scrollTo(0, 0);
        element.focus({ preventScroll: true });
    },
    // Moves focus to the account section of the settings view.
    account: function () {
        var section = document.getElementById("account-section");
        if (section) {
            section.scrollIntoView({ block: "start" });
            section.focus({ preventScroll: true });
        }
    }
};
