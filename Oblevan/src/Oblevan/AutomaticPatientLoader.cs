/*
 * Loads a DICOM series in the background and turns it into a mesh. StartLoading stores the mesh
 * manager, callback and threshold, then starts the reader. OnReceiveImage removes noise and runs
 * marching cubes at the threshold. Mesh creation and the callback are passed to
 * ThreadSyncUtility.Synchronize. The status text changes at each stage and is set to null when
 * loading is done, and every change raises OnStatusChanged.
 */
using System;
using UnityEngine;

namespace Oblevan
{
    public class AutomaticPatientLoader
    {
        private MeshManager meshManager;

        private LoadPatientCallBack callback;
        private short isoSurfaceThreshold;

        public event Action OnStatusChanged;

        public string status { get; private set; }

        void SetStatus(string value)
        {
            status = value;
            OnStatusChanged?.Invoke();
        }

        public void StartLoading(string path, MeshManager meshManager, LoadPatientCallBack callback, short isoSurfaceThreshold, int patientIndex = 0, int studyIndex = 0, int seriesIndex = 0)
        {
            this.meshManager = meshManager;
            this.callback = callback;
            this.isoSurfaceThreshold = isoSurfaceThreshold;

            SetStatus("Reading DICOM Image");
            MedicalDataReader.LoadDicomImagesFromPathInThread(path, OnReceiveImage, patientIndex, studyIndex, seriesIndex);
        }

        private void OnReceiveImage(MedicalImage<short> image)
        {
            SetStatus("Generating 3D model");
            // The threshold is recorded on the image before it is used for noise removal and
            // surface extraction.
            image.meshHU = this.isoSurfaceThreshold;
            float strength = 5f;
            CommonAlgorithms.RemoveNoise(image, isoSurfaceThreshold, strength);
            MeshData data = CommonAlgorithms.MarchingCubes(image, isoSurfaceThreshold);
            data.name = "Patient Mesh";
            ThreadSyncUtility.Synchronize(() =>
            {
                SetStatus(null);
                Mesh mesh = this.meshManager.CreateMesh(data);
                callback.Invoke(mesh, image);
            });
        }
    }
}
