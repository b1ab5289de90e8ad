using UnityEngine;

// points the human model's right hand and gaze at the target by inverse kinematics
public class IKControl : MonoBehaviour
{
    public bool ikActive;
    public Transform target;
    private Animator animator;

    void Awake()
    {
        this.animator = this.GetComponent<Animator>();
    }

    // turn the model about its vertical axis to face the target
    public void AdjustOrientationTo(Transform target)
    {
        this.transform.LookAt(new Vector3(target.position.x, this.transform.position.y, target.position.z));
    }

    // a callback for calculating IK
    void OnAnimatorIK(int layerIndex)
    {
        if (this.ikActive && this.target != null)
        {
            this.animator.SetLookAtWeight(1f);
            this.animator.SetLookAtPosition(this.target.position);
            this.animator.SetIKPositionWeight(AvatarIKGoal.RightHand, 1f);
            this.animator.SetIKPosition(AvatarIKGoal.RightHand, this.target.position);
        }
        else
        {
            this.animator.SetLookAtWeight(0f);
            this.animator.SetIKPositionWeight(AvatarIKGoal.RightHand, 0f);
        }
    }
}
