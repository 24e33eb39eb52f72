// The game's plain stand-in: OnProjectileHit, what a projectile calls when it hits (Projectile.m_onHit).
using UnityEngine;

public delegate void OnProjectileHit(Collider collider, Vector3 hitPoint, bool water);
