/*
 * Turns the object's mesh into cloth: one part per vertex, the listed vertices pinned to the
 * object, and a link along each triangle edge. Each frame it carries the free parts along with the
 * object's movement. It then either simulates and rewrites the mesh, or, when unseen or zoomed
 * out, simulates with a smaller step once every 15 frames without touching the mesh.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(MeshFilter),typeof(MeshRenderer))]
public class VerletCloth : Verlet {
    public bool simulate = true;

    MeshFilter meshFilter;

    Vector3 lastPos;

    int opt = 0;

    void Awake() {
        if (Net.IsDedicated) {
            enabled = false;
        }
        opt = Maths.Random(15);
    }

    void Start() {
        Vector3[] vertices;
        int i;
        int[]     indices;

        meshFilter = GetComponent<MeshFilter>();

        vertices = meshFilter.mesh.vertices;
        
        for (i = 0; i < vertices.Length; i++) {
            var v = transform.TransformPoint(vertices[i]);
            parts.Add(new Part(v));
        }

        for (i = 0; i < immovables.Count; i++) {
            int index = immovables[i];
            var p = parts[index];
            // Pinned parts keep the vertex's local position as their anchor.
            p.oldPos = vertices[index];
            p.immovable = true;
        }

        indices = meshFilter.mesh.GetIndices(0);

        for (i = 0; i < indices.Length; i += 3) {
            cons.Add(new Constraint(parts[indices[i]], parts[indices[i + 1]]));
            cons.Add(new Constraint(parts[indices[i + 1]], parts[indices[i + 2]]));
            cons.Add(new Constraint(parts[indices[i + 2]], parts[indices[i]]));
        }

        PhysicsUpdate(0);
        UpdateMesh();

        lastPos = transform.position;
    }
    
    void Update() {
        if (Time.timeScale < 0.01f) return;
        
        foreach (var p in parts) {
            if (!p.immovable) {
                // Shifting pos and oldPos together moves the cloth without giving it velocity.
                p.pos += transform.position - lastPos;
                p.oldPos += transform.position - lastPos;
            }
        }

        if (visible && GameCamera.IsEnabled() && GameCamera.instance.cam.fieldOfView <= GameCamera.instance.maxPlayFieldOfView + 1) {
            PhysicsUpdate(timeStep * Time.smoothDeltaTime * 100);

            UpdateMesh();
        }
        else if (opt++ % 15 == 0) {
            // opt starts at a random value, which spreads these throttled steps across different
            // frames.
            PhysicsUpdate(timeStep * Time.smoothDeltaTime * 100f/15f);
        }

        lastPos = transform.position;
    }

    void UpdateMesh() {
        Vector3[]  vertices = meshFilter.mesh.vertices;

        for (int i = 0; i < vertices.Length; i++) {
            // Part i matches vertex i because the parts were created in vertex order.
            vertices[i] = transform.InverseTransformPoint(parts[i].pos);
        }

        meshFilter.mesh.vertices = vertices;
    }
}
