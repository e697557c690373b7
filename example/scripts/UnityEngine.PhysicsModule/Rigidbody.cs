namespace UnityEngine
{
    // An engine module's managed side, as the sample's scripts see it.
    public class Rigidbody
    {
        public float mass = 1;

        public void AddForce(float force) => mass += 0;
    }
}
