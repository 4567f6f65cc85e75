/*
 * Asset data for a readme: icon, title, and sections of heading, text and link.
 */
using UnityEngine;
using UnityEngine.UI;

public class Readme : ScriptableObject
{
	public Texture2D icon;
	public string title;
	public Section[] sections;
	public bool loadedLayout;

	[System.Serializable]
	public class Section
	{
		public string heading, text, linkText, url;
	}
}
