/*
 * Choices for revive location, revive item cost and self-revive placement.
 */
namespace HostReviveModFX;

public enum RevivePlace { Body, Reviver, Campfire }

public enum ReviveCostItem { None, Bandage, FirstAidKit, AnyMedical }

public enum SelfRevivePlace { Ask, Body, NearestTeammate }
