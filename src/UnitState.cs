/*
 * None is 0, so it is the default state of any unset field.
 */
using System;

[Serializable]
public enum UnitState
{
    None,
    Idle,
    Patrol,
    GetHit,
    Die,
    Attack,
    Skill,
    Move
}
