/*
 * Positional record holding a title, body, three boolean flags and a DateTime.
 */
using System;

namespace Fenrilin.Api.Contracts;
public record Announcement(
    string Title,
    string Body,
    bool FreeUsers,
    bool PremiumUsers,
    bool IsPushNotification,
    DateTime DateTime
    );
