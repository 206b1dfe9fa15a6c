/*
 * Builds a text address for each card by joining the Location text of the card's location ids, in
 * the order of those ids and with no separator, and stores it on the card. When consecutive cards
 * have the same id list, the later card reuses the previous result instead of looking the
 * locations up again. General cards fetch each location by id through one proxy for the first
 * card's owner. Admin cards match against the combined location lists of an owner and an optional
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MiraLin.Entity.Location;
using MiraLin.Entity.Card;

namespace MiraLin.Utils
{
    public class AddressUtils
    {
        public AddressUtils()
        { 
        
        }

        /// <summary>
        /// Every card is resolved through a LocationProxy for the first card's OwnerId, so the list
        /// should hold cards of one owner.
        /// </summary>
        public void BindGenCardAddressInfo(List<GenCardEntity> cardList)
        { 
            if (cardList == null || cardList.Count == 0) return;

            LocationProxy loctionProx = new LocationProxy(cardList[0].OwnerId);

            string tempLocationIds = null;
            string tempAddress = null;
            foreach (GenCardEntity card in cardList)
            {
                if (card.LocationIds != null && card.LocationIds.Count > 0)
                {
                   // The joined id string is the cache key. Only the card just before is
                   // remembered, so the sequence A, B, A looks up A's locations twice.
                   string currLocationIds = string.Join(",", card.LocationIds.ToArray());
                   if (tempLocationIds == currLocationIds)
                   {
                       if (tempAddress != null)
                           card.SetAddress(tempAddress);
                   }
                   else
                   {
                       tempLocationIds = currLocationIds;
                       // Reset so that a list whose locations give no address does not inherit the
                       // previous card's address. Cards that repeat that list also get none.
                       tempAddress = null;

                       List<LocationEntity> tempLocations = new List<LocationEntity>();
                       foreach (string locId in card.LocationIds)
                       {
                           // Ids that resolve to no location are skipped.
                           LocationEntity currLoc = loctionProx.GetLocationById(locId);
                           if (currLoc != null) tempLocations.Add(currLoc);
                       }

                       if (tempLocations.Count > 0)
                       {
                           string address = "";
                           // To keer the same order as Location Ids
                           foreach (string locId in card.LocationIds)
                           {
                               foreach (LocationEntity loc in tempLocations)
                               {
                                   if(loc.IdString == locId )
                                       address += loc.Location;
                               }
                           }

                           // An empty result leaves the card's address untouched.
                           if(address.Length > 0)
                           {
                               tempAddress = address;
                               card.SetAddress(address);
                           }
                       }

                   }
                }
            }
        }

        /// <summary>
        /// ownerId falls back to the first card's OwnerId only when it is null. An empty or blank
        /// ownerId is kept and then skipped. The owner's and parent's locations are loaded once, up
        /// front, and searched for each card.
        /// </summary>
        public void BindAdminCardAddressInfo(List<AdminCardEntity> cardList, string ownerId, string parentId)
        {
            if (cardList == null || cardList.Count == 0) return;
            if (ownerId == null)
                ownerId = cardList[0].OwnerId;

            List<LocationEntity> locationList = new List<LocationEntity>();
            if (ownerId != null && ownerId.Trim().Length > 0)
            {
                LocationProxy loctionProx = new LocationProxy(ownerId);
                List<LocationEntity> tempLocationList = loctionProx.GetLocations();
                if (tempLocationList != null && tempLocationList.Count > 0)
                    locationList.AddRange(tempLocationList);
            }

            if (parentId != null && parentId.Trim().Length > 0)
            {
                LocationProxy loctionProx = new LocationProxy(parentId);
                List<LocationEntity> tempLocationList = loctionProx.GetLocations();
                if (tempLocationList != null && tempLocationList.Count > 0)
                    locationList.AddRange(tempLocationList);
            }

            // With no locations from either source, no card is changed.
            if (locationList != null && locationList.Count > 0)
            {
                string tempLocationIds = null;
                string tempAddress = null;
                foreach (AdminCardEntity card in cardList)
                {
                    if (card.LocationIds != null && card.LocationIds.Count > 0)
                    {
                        string currLocationIds = string.Join(",", card.LocationIds.ToArray());
                        if (tempLocationIds == currLocationIds)
                        {
                            if (tempAddress != null)
                                card.SetAddress(tempAddress);
                        }
                        else
                        {
                            tempLocationIds = currLocationIds;
                            tempAddress = null;

                            List<LocationEntity> tempLocations = new List<LocationEntity>();
                            // Matches are collected in locationList order, not in id order. The
                            // loop below puts them back into the order of the card's ids.
                            foreach (LocationEntity loc in locationList)
                            {
                                if (card.LocationIds.Contains(loc.IdString))
                                    tempLocations.Add(loc);
                            }

                            if (tempLocations.Count > 0)
                            {
                                string address = "";
                                // To keer the same order as Location Ids
                                foreach (string locId in card.LocationIds)
                                {
                                    // Example: ids [L2, L1], where L2's text is "Floor 3" and L1's
                                    // is "Building A", give "Floor 3Building A".
                                    foreach (LocationEntity loc in tempLocations)
                                    {
                                        if (loc.IdString == locId)
                                            address += loc.Location;
                                    }
                                }

                                if (address.Length > 0)
                                {
                                    tempAddress = address;
                                    card.SetAddress(address);
                                }
                            }

                        }
                    }
                }

            }
        }
    }
}
