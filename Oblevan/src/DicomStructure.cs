/*
 * Holds an in-memory patient, study and series tree for DICOM data: DicomStructure lists patients,
 * each Patient lists studies, each Study lists series, and each Series holds opened DicomFile
 * objects. Every level keeps an object list and a parallel list of IDs, and its Add method appends
 * to both so they stay index-aligned; adding to either list directly breaks that. Lookups by ID
 * scan the object list linearly, return the first match when IDs repeat, and give null or -1 when
 * nothing matches.
 */
using System.Collections.Generic;
using UnityEngine;

using System;
using Dicom;

public class DicomStructure
{
    /// <summary>
    /// patientIDs[i] is the id of patientList[i] as long as patients are added only through
    /// AddPatient.
    /// </summary>
    public List<string> patientIDs;
    public List<Patient> patientList;

    public DicomStructure()
    {
        patientIDs = new List<string>();
        patientList = new List<Patient>();
    }

    public void Clear()
    {
        patientIDs.Clear();
        patientList.Clear();
    }

    public void AddPatient(Patient patient)
    {
        patientList.Add(patient);
        patientIDs.Add(patient.id);
    }

    public Patient GetPatient(string id)
    {
        return patientList.Find(x => x.id == id);
    }

    public int GetPatientIndex(string id)
    {
        return patientList.FindIndex(x => x.id == id);
    }
}

public class Patient
{
    public string name;
    public string id;
    public string comments;
    public List<Study> studyList;
    public List<string> studyIDs;

    public Patient(string name, string id, string comments)
    {
        this.name = name;
        this.id = id;
        this.comments = comments;
        studyList = new List<Study>();
        studyIDs = new List<string>();
    }

    /// <summary>
    /// Creates a patient known only by id, with name and comments left null.
    /// </summary>
    public Patient(string id) : this(null, id, null) { }

    public void AddStudy(Study study)
    {
        studyList.Add(study);
        studyIDs.Add(study.instanceID);
    }

    public Study GetStudy(string id)
    {
        return studyList.Find(x => x.instanceID == id);
    }

    public int GetStudyIndex(string id)
    {
        return studyList.FindIndex(x => x.instanceID == id);

    }
}

public class Series
{   
    public string seriesInstanceID;
    public string seriesNumber;
    public string date;
    public string time;
    public string description;
    public string imageType;
    public string modality;
    public string bodyPartExamined;
    public string acquisitionNumber;
    public string contrastAgent;
    public string scanningSequence;
    public string echoNumber;
    public List<DicomFile> files;
    /// <summary>
    /// Starts false, and nothing in this class sets it afterwards.
    /// </summary>
    public bool firstFileRemoved;

    public Series(string seriesInstanceID, string seriesNumber, string date, string time, string description, string imageType,
        string modality, string bodyPartExamined)
    {
        this.seriesInstanceID = seriesInstanceID;
        this.seriesNumber = seriesNumber;
        this.date = date;
        this.time = time;
        this.description = description;
        this.imageType = imageType;
        this.modality = modality;
        this.bodyPartExamined = bodyPartExamined;

        files = new List<DicomFile>();
        firstFileRemoved = false;
    }

    /// <summary>
    /// Only the instance UID is set; every descriptive string field stays null until assigned
    /// directly.
    /// </summary>
    public Series(string seriesInstanceID) : this(seriesInstanceID, null, null, null, null, null, null, null) { }


    /// <summary>
    /// Opens and parses the file at path with fo-dicom's DicomFile.Open; on any exception the error
    /// is logged and the series is left unchanged, so the caller never sees the failure.
    /// </summary>
    public void AddFileToSeries(string path)
    {
        try
        {
            files.Add(DicomFile.Open(path));
        }
        catch (Exception e)
        {
            Debug.LogError("Adding file to series failed: " + e.Message);
        }
    }
}

public class Study
{
    public string instanceID;
    public string studyID;
    public string date;
    public string time;
    public string accessionNumber;
    public string institutionName;
    public string referringPhysician;
    public string performingPhysician;
    public string description;
    public List<Series> seriesList;
    public List<string> seriesIDs;

    /// <summary>
    /// institutionName, referringPhysician and performingPhysician are set by neither constructor
    /// and start as null.
    /// </summary>
    public Study(string instanceID, string studyID, string accessionNumber, string date, string time, string description)
    {
        this.instanceID = instanceID;
        this.studyID = studyID;
        this.accessionNumber = accessionNumber;
        this.date = date;
        this.time = time;
        this.description = description;
        seriesList = new List<Series>();
        seriesIDs = new List<string>();

    }

    public Study(string instanceID) : this(instanceID, null, null, null, null, null) { }

    public void AddSeries(Series series)
    {
        seriesList.Add(series);
        seriesIDs.Add(series.seriesInstanceID);
    }

    public Series GetSeries(string id)
    {
        return seriesList.Find(x => x.seriesInstanceID == id);
    }

    public int GetSeriesIndex(string id)
    {
        return seriesList.FindIndex(x => x.seriesInstanceID == id);
    }
}
