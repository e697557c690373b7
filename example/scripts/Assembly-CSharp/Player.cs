using UnityEngine;

// The sample game's script: it uses the physics module, which the platform's feature checks track.
public class Player
{
    readonly Rigidbody m_Body = new Rigidbody();

    public void Jump() => m_Body.AddForce(10);
}
