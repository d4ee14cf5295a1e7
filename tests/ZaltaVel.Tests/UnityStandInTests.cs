using UnityEngine;
using Xunit;

namespace ZaltaVel.Tests
{
    public class UnityStandInTests
    {
        [Fact]
        public void ChildUnderMovedRotatedScaledParentHasItsWorldPlace()
        {
            var parent = new GameObject("parent");
            parent.transform.position = new Vector3(10f, 0f, 5f);
            parent.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            parent.transform.localScale = new Vector3(2f, 2f, 2f);
            var child = new GameObject("child");
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = new Vector3(0f, 1f, 2f);

            Assert.True(Vector3.Distance(new Vector3(14f, 2f, 5f), child.transform.position) < 1e-4f);
            Assert.True(Vector3.Distance(Vector3.right, child.transform.forward) < 1e-4f);
            Assert.Equal(90f, child.transform.eulerAngles.y, 3);
            Assert.True(Vector3.Distance(new Vector3(0f, 1f, 2f), parent.transform.InverseTransformPoint(child.transform.position)) < 1e-4f);

            child.transform.SetParent(null);
            Assert.True(Vector3.Distance(new Vector3(14f, 2f, 5f), child.transform.position) < 1e-4f);
            Object.Destroy(parent);
            Object.Destroy(child);
        }

        private class Counter : MonoBehaviour
        {
            internal int Awakes, Starts, Updates, Destroys;
            private void Awake() { Awakes++; }
            private void Start() { Starts++; }
            private void Update() { Updates++; }
            private void OnDestroy() { Destroys++; }
        }

        [Fact]
        public void ComponentsAreFoundThroughTheTreeAndLiveThroughFrames()
        {
            var root = new GameObject("root");
            var hidden = new GameObject("hidden");
            hidden.transform.SetParent(root.transform);
            hidden.SetActive(false);
            Counter counter = hidden.AddComponent<Counter>();
            Assert.Equal(0, counter.Awakes);
            Assert.Null(root.GetComponentInChildren<Counter>());
            Assert.Same(counter, root.GetComponentInChildren<Counter>(true));

            hidden.SetActive(true);
            Assert.Equal(1, counter.Awakes);
            Assert.Same(counter, root.transform.Find("hidden").GetComponent<Counter>());
            StandInLoop.Frame(0.5f);
            StandInLoop.Frame(0.5f);
            Assert.Equal(1, counter.Starts);
            Assert.Equal(2, counter.Updates);

            Object.Destroy(root);
            Assert.Equal(1, counter.Destroys);
            Assert.True(counter == null);
            Assert.DoesNotContain(counter, Object.FindObjectsOfType<Counter>());
        }
    }
}
